namespace GarleZa.Core.Bodies;

/// <summary>
/// Unit-space geometry of a planetary ring disk: concentric annuli sampled at fixed angular
/// steps, the foreshortening squash baked straight into the vertices. Split at the planet:
/// <see cref="Back"/> holds the half the planet hides (θ ∈ [π, 2π]), drawn before it;
/// <see cref="Front"/> holds θ ∈ [0, π], drawn after.
/// </summary>
public sealed class RingGeometry
{
    /// <summary>Angular steps per half-circle: 192 quads across the full 360°.</summary>
    public const int HalfSegments = 96;

    /// <summary>Angular steps around the vanishing disc.</summary>
    public const int DiscSegments = 64;

    /// <summary>The squash floor <see cref="RenderSquash"/> delivers.</summary>
    public const double MinimumSquash = 0.01;

    /// <summary>Vertex count of each strip: two per segment plus the closing pair.</summary>
    public const int HalfVertexCount = (HalfSegments + 1) * 2;

    /// <summary>Index-array length per strip (quad = two CCW triangles).</summary>
    public const int HalfIndexCount = HalfSegments * 6;

    /// <summary>Vertex count of the vanishing disc: centre plus one rim per segment.</summary>
    public const int DiscVertexCount = DiscSegments + 1;

    /// <summary>Index-array length of the vanishing disc (one triangle per segment).</summary>
    public const int DiscIndexCount = DiscSegments * 3;

    /// <summary>
    /// The far half, drawn before the planet. Buffers are sized once (<see cref="HalfVertexCount"/>
    /// each) so a squash change rewrites values and never allocates.
    /// </summary>
    public Mesh Back { get; } = new(HalfVertexCount, HalfIndexCount);

    /// <summary>The near half, drawn after the planet. See <see cref="Back"/>.</summary>
    public Mesh Front { get; } = new(HalfVertexCount, HalfIndexCount);

    /// <summary>
    /// The unsquashed unit disk: a 65-vertex triangle fan around the centre, built once.
    /// </summary>
    public Mesh Disc { get; } = new(DiscVertexCount, DiscIndexCount);

    /// <summary>
    /// Index buffers and the disc's vertices are written only here. Build rewrites only the strip
    /// vertices.
    /// </summary>
    public RingGeometry()
    {
        // Topology is fixed: the two strips share their quad layout, the disc has its own.
        WriteStripIndices(Back.Indices);
        WriteStripIndices(Front.Indices);
        for (var k = 0; k < DiscSegments; k++)
        {
            Disc.Indices[k * 3] = 0; // hub
            Disc.Indices[k * 3 + 1] = 1 + k;
            // The modulo wraps the last triangle back to rim vertex 1: for k = 63 it gives 1 + 0.
            Disc.Indices[k * 3 + 2] = 1 + (k + 1) % DiscSegments;
        }

        // The rim is oversized by 1/cos(half-step) so the polygon's edges cover the unit circle.
        var circumscribe = 1.0 / Math.Cos(Math.PI / DiscSegments);
        // Vertex 0, the hub, keeps the zeros the arrays were allocated with, so it sits at the
        // origin.
        for (var k = 0; k < DiscSegments; k++)
        {
            var theta = 2 * Math.PI * k / DiscSegments;
            var x = (float)(Math.Cos(theta) * circumscribe);
            var y = (float)(Math.Sin(theta) * circumscribe);
            Disc.X[1 + k] = x;
            Disc.Y[1 + k] = y;
            Disc.U[1 + k] = x;
            Disc.V[1 + k] = y;
        }
    }

    /// <summary>
    /// The squash the mesh is built at. A non-finite squash is "no projection yet" and renders
    /// at 0.35; anything else is clamped to [<see cref="MinimumSquash"/>, 1].
    /// </summary>
    /// <param name="tiltSquash"><see cref="BodyRings.TiltSquash"/> or a <see cref="RingLight.Squash"/>.</param>
    public static double RenderSquash(double tiltSquash) => !double.IsFinite(tiltSquash) ? 0.35 : Math.Clamp(tiltSquash, MinimumSquash, 1d);

    /// <summary>
    /// Rebuild both strips for the given plane ellipse and squash. <c>inner</c> may be 0 (a
    /// dust disk): the strips then degenerate to fans.
    /// </summary>
    public void Build(double inner, double outer, double squash)
    {
        squash = RenderSquash(squash);
        // A negative inner would mirror a band through the radial parameterisation.
        var rIn = Math.Max(0, inner);
        // Outer is never below inner, so the band cannot flip. Dividing by cos(π/192) ≈ 0.99987
        // lets the chords span the outer circle: outer 2.0 becomes about 2.00027.
        var rOut = Math.Max(rIn, outer) / Math.Cos(Math.PI / (2 * HalfSegments));
        Fill(Back, Math.PI, rIn, rOut, squash);
        Fill(Front, 0, rIn, rOut, squash);
    }

    /// <summary>
    /// Writes columns k = 0..96 over a half-turn from start. Front's last column and Back's first
    /// both sit at θ = π, and Back's last meets Front's first at 2π ≡ 0, so the halves share their
    /// seams.
    /// </summary>
    private static void Fill(Mesh mesh, double start, double rIn, double rOut, double squash)
    {
        for (var k = 0; k <= HalfSegments; k++)
        {
            var theta = start + Math.PI * k / HalfSegments;
            var cos = Math.Cos(theta);
            var sin = Math.Sin(theta);
            // Even vertices lie on the inner edge and odd vertices on the outer edge, which is the
            // order WriteStripIndices expects.
            var v = k * 2;
            Set(mesh, v, cos * rIn, sin * rIn, squash);
            Set(mesh, v + 1, cos * rOut, sin * rOut, squash);
        }
    }

    private static void Set(Mesh mesh, int v, double x, double y, double squash)
    {
        mesh.X[v] = (float)x;
        // Only Y is squashed, because the tilt foreshortens the disk along one screen axis.
        mesh.Y[v] = (float)(y * squash);
        // UV is the flat disk coordinate, NOT the squashed projection.
        mesh.U[v] = (float)x;
        mesh.V[v] = (float)y;
    }

    /// <summary>
    /// Quad k joins columns k and k + 1. The largest index is 2·95 + 3 = 193, which is
    /// HalfVertexCount − 1.
    /// </summary>
    private static void WriteStripIndices(int[] indices)
    {
        for (var k = 0; k < HalfSegments; k++)
        {
            var a = k * 2;
            var b = a + 2;
            var q = k * 6;
            indices[q] = a;
            indices[q + 1] = a + 1;
            indices[q + 2] = b + 1;
            indices[q + 3] = a;
            indices[q + 4] = b + 1;
            indices[q + 5] = b;
        }
    }

    /// <summary>Parallel vertex arrays (structure of arrays).</summary>
    public sealed class Mesh
    {
        public readonly float[] X;
        public readonly float[] Y;
        public readonly float[] U, V;
        public readonly int[] Indices;

        /// <summary>
        /// The arrays are allocated once and never resized, so all four vertex arrays keep the same
        /// length as X.
        /// </summary>
        public Mesh(int vertices, int indices)
        {
            X = new float[vertices];
            Y = new float[vertices];
            U = new float[vertices];
            V = new float[vertices];
            Indices = new int[indices];
        }

        public int VertexCount => X.Length;
    }
}
