/*
 * Bakes procedural planet surfaces and answers geometry questions about the baked result. The two
 * public rim methods turn the art's face roll, or its seeded axial tilt, into the terminator's
 * slope and the angle where the equator meets the lit meridian. The private helpers fall into
 * three groups: detail layers that fade each frequency by how many on-screen pixels one cycle
 * covers, seeded draws that advance a uint hash stream with Next, and set-up and shading for
 * eyeball and ice-shell worlds. A Prepare method stores its world object in Context.Data, and the
 * per-point shaders cast it back, so preparation must run first. Each preparation walks one hash
 * stream, so the order of draws fixes the whole layout.
 */
using System;

namespace GarleZa.Core.Bodies;

public static partial class PlanetArtBaker
{
    private static float TiltOf(uint seed, StyleKind style)
    {
        // The tilt is in radians, because the rim methods add it straight to body angles. Ice
        // giants get up to ±0.5 and other styles up to ±0.14.
        float scale = style == StyleKind.IceGiant ? 0.5f : 0.14f;
        // The seed is XORed with a fixed constant before hashing, so this draw differs from
        // Next(seed). A Unit draw of 0.75 maps to 0.5 and gives a 0.25 rad tilt for an ice giant.
        return (Unit(Next(seed ^ 0xA511E9B3u)) * 2f - 1f) * scale;
    }

    /// <summary>The baked planet's own rotation axis, expressed as the screen-space direction one
    /// goes along a body circle from the lit side towards the dark side, divided by the sine of the
    /// body angle. That is exactly the factor by which a horizontal, eastward offset on the globe
    /// moves the terminator, so a consumer can follow the real day/night line instead of painting a
    /// straight segment that the planet's axial tilt puts somewhere else entirely.
    /// </summary>
    public static double RimLatitudeSine(BodyGeneratedArt art, double pictureRotationRad, double bodyAngle)
    {
        ArgumentNullException.ThrowIfNull(art);
        // A face has an explicit latitude and roll, so the sine is scaled by cos(latitude). The
        // null-forgiving Value throws if FaceLatDeg is empty while HasFace is true.
        if (art.HasFace)
        {
            // Example: with a latitude of 0 and bodyAngle − rotation + roll = π/2, the result is
            // −1. That is the steepest terminator shift.
            return -Math.Cos(art.FaceLatDeg!.Value * DegreesToRadians)
                * Math.Sin(bodyAngle - pictureRotationRad + art.FaceRollDeg * DegreesToRadians);
        }

        // Without a face, the tilt comes from the same seed and style that TiltOf uses, so the
        // terminator stays consistent with the baked art.
        StyleKind kind = KindOf(art.Style);
        return -Math.Sin(bodyAngle - pictureRotationRad + TiltOf(SeedOf(art.Seed, kind), kind));
    }

    /// <summary>The body angle at which the planet's own equator crosses the lit meridian, which is
    /// where the rim latitude factor above stops being zero.</summary>
    public static double RimEquatorAngle(BodyGeneratedArt art, double pictureRotationRad)
    {
        ArgumentNullException.ThrowIfNull(art);
        if (art.HasFace)
        {
            // At this angle the sine argument in RimLatitudeSine is zero. For example, with a
            // rotation of 0 and a roll of 10°, it returns −0.1745 rad.
            return pictureRotationRad - art.FaceRollDeg * DegreesToRadians;
        }

        StyleKind kind = KindOf(art.Style);
        return pictureRotationRad - TiltOf(SeedOf(art.Seed, kind), kind);
    }

    /// <summary>Band-limited detail, view-dependent: each doubling of frequency is drawn only while one
    /// cycle spans enough on-screen pixels, so zooming in never reveals a texture pattern --- more detail
    /// replaces it. The relief is the height gradient, so light breaks it up into lit faces and shadows
    /// instead of washing everything flat. A slow twist field bends each octave's sampling, and
    /// <paramref name="crisp"/> sharpens the heights into steeper edges.
    /// </summary>
    private static float MicroDetail(
        Context c, float x, float y, float z,
        float ox, float oy, float oz, float relief, float grain,
        float crisp = 0f, float bendGain = 1f)
    {
        // Pixel is the angle one screen pixel covers, so the value 1/(frequency·pixel) grows as
        // the body is drawn larger.
        float pixel = c.Pixel;
        float frequency = MicroBaseFrequency;
        float detail = 0f;
        // The slow covering field scales the summed detail by a factor from 0.45 to 1, so some
        // regions stay smoother than others.
        float covering = 0.45f + 0.55f * SmoothStep(-0.35f, 0.45f, Noise(x * 4.3f + oz, y * 4.3f + ox, z * 4.3f + oy));
        for (int octave = 0; octave < 7; octave++)
        {
            float cyclesPerPixel = 1f / (frequency * pixel);
            // Each later octave doubles the frequency and only lowers this value, so once one
            // octave is too fine, every later one is too.
            if (cyclesPerPixel < 2.4f)
            {
                break;
            }

            // Octaves too coarse to matter at this zoom are skipped, but the frequency still
            // doubles so that later octaves keep their place in the sequence.
            if (cyclesPerPixel > 90f)
            {
                frequency *= 2f;
                continue;
            }

            // Example with pixel 0.001: frequency 100 gives 10, and the weight is 1. Frequency 200
            // gives 5, and the weight is 0.867·0.812 ≈ 0.70. Frequency 400 gives 2.5, and the
            // weight is 0.033. Frequency 800 gives 1.25, and the loop breaks.
            float faded = Saturate((cyclesPerPixel - 2.4f) / 3f)
                * MathF.Pow(frequency / 100f, -0.3f);
            // The step o shrinks with frequency, so the height difference below always spans the
            // same fraction of a cycle: 0.8 noise units along (−0.6, 0.8).
            float o = 0.8f / frequency;
            float twist = 0.5f * Noise(x * frequency * 0.23f + oy + octave * 7.3f, y * frequency * 0.23f + oz, z * frequency * 0.23f + ox - octave * 3.1f);
            float warp = twist * bendGain;
            // The twist both bends the sampling coordinates and lowers this octave's weight to as
            // little as 0.4 where it is negative.
            faded *= 0.4f + 0.6f * SmoothStep(-0.3f, 0.3f, twist);
            float heightHere = Noise(x * frequency + ox + warp, y * frequency + oy - 0.7f * warp, z * frequency + oz + 0.5f * warp);
            float heightLeft = Noise((x + -0.6f * o) * frequency + ox + warp, (y + 0.8f * o) * frequency + oy - 0.7f * warp, z * frequency + oz + 0.5f * warp);
            if (crisp > 0f)
            {
                // tanh(h·drive)/tanh(drive) keeps ±1 fixed but steepens the slope around zero.
                // Both samples go through it, so the relief gradient sharpens too.
                float drive = 1f + crisp * 0.9f;
                float squash = 1f / MathF.Tanh(drive);
                heightHere = MathF.Tanh(heightHere * drive) * squash;
                heightLeft = MathF.Tanh(heightLeft * drive) * squash;
            }

            // Relief adds the lit-minus-shaded height difference, and grain adds the raw height.
            // Both are scaled by the octave's fade weight.
            detail += faded * (relief * (heightHere - heightLeft) + grain * heightHere);
            frequency *= 2f;
        }

        float product = detail * covering;
        // The result is soft-clamped by tanh: positive totals approach TitanSeaDepth and negative
        // totals approach −0.4. Small totals pass almost unchanged.
        return product >= 0f
            ? TitanSeaDepth * MathF.Tanh(product / TitanSeaDepth)
            : -0.4f * MathF.Tanh(-product / 0.4f);
    }

    /// <summary>Where craters occur: a slow density field.</summary>
    private static float CraterClustering(Context c, float x, float y, float z, int stream)
    {
        // The density spans 0.3 where the smooth step is 0 and 1.6 where it is 1, sampled at a low
        // frequency of 2.6 with the stream's own offsets.
        return 0.3f + 1.3f * SmoothStep(-0.45f, 0.5f, Noise(x * 2.6f + c.Ox(stream), y * 2.6f + c.Oy(stream), z * 2.6f + c.Oz(stream)));
    }

    /// <summary>Where craters clump together within a crater field.</summary>
    private static float CraterClumping(Context c, float x, float y, float z, int stream)
    {
        // The clustering is multiplied by a factor from 0.45 to 1.55 taken from the same stream at
        // frequency 9. The extra constant offsets keep the two samples apart.
        return CraterClustering(c, x, y, z, stream) * (0.45f + 1.1f * SmoothStep(-0.4f, 0.45f, Noise(x * 9f + c.Ox(stream) + 5f, y * 9f + c.Oy(stream), z * 9f + c.Oz(stream) + 2f)));
    }

    /// <summary>Snaps a unit 0..1 value onto a small number of plateaus --- benchland steps instead of a
    /// smooth ramp.</summary>
    private static float Terrace(float v, float steps, float sharp)
    {
        // Example: v = 0.55 with 4 steps gives k = 2.2 and a floor of 2. The fractional part 0.2
        // lies below the step centre of 0.5, so the result stays near the 0.5 plateau. A larger
        // sharp widens the ramp between plateaus.
        float k = v * steps; float f = MathF.Floor(k); return (f + SmoothStep(0.5f - sharp, 0.5f + sharp, k - f)) / steps;
    }

    /// <summary>A deterministic direction on the unit sphere.</summary>
    private static void UnitVector(uint seed, out float x, out float y, out float z)
    {
        // Three successive hashes give the x, y and z components, each mapped to −1..1.
        uint h = Next(seed);
        float vx = Unit(h) * 2f - 1f;
        uint hy = Next(h);
        float vy = Unit(hy) * 2f - 1f;
        float vz = Unit(Next(hy)) * 2f - 1f;
        // The length is floored at 0.001, so an all-zero draw cannot divide by zero.
        float inverse = 1f / MathF.Max(MathF.Sqrt(vx * vx + vy * vy + vz * vz), 0.001f);
        x = vx * inverse;
        y = vy * inverse;
        z = vz * inverse;
    }

    /// <summary>How much of a band-limited detail layer to keep at the current view size: off once one
    /// of its cycles would shrink below 1.6 pixels, fully on from 4 pixels --- expressed in
    /// <see cref="Context.Pixel"/>, the same per-pixel angle every layer's cycle is drawn in.</summary>
    private static float DetailFade(float pixelsPerCycle)
    {
        // Example: 2.8 pixels per cycle gives (2.8 − 1.6)/2.4 = 0.5.
        return Saturate((pixelsPerCycle - 1.6f) / 2.4f);
    }

    /// <summary>One band-limited ripple along an axis.</summary>
    private static float Ripples(Context c, float x, float y, float z, float ax, float ay, float az, float frequency, float bend)
    {
        // One cycle spans Tau/frequency in angle. Dividing by Pixel turns that into on-screen
        // pixels, which DetailFade then weighs.
        float fade = DetailFade(MathF.Tau / frequency / c.Pixel);
        if (fade <= 0f)
        {
            // Returning early skips the sine once the ripple would shrink below 1.6 pixels per
            // cycle.
            return 0f;
        }

        return MathF.Sin((x * ax + y * ay + z * az) * frequency + bend) * fade;
    }

    /// <summary>The polar frost over a surface colour: a ragged cap reaching down from each pole.
    /// Identity for a reach of 0.01 or less.</summary>
    private static Rgb PolarFrost(Context c, Rgb colour, Rgb frost, float x, float y, float z, float reach)
    {
        if (reach <= 0.01f)
        {
            return colour;
        }

        // The cap starts at |y| = 1 − reach. The ragged edge can push the latitude by up to
        // ±wobble, because edge is clamped to ±1 below.
        float cap = 1f - reach; float wobble = 1.1f * reach + 0.06f; float lat = MathF.Abs(y);
        // The smooth step starts at cap − 0.1, and the edge shifts it by at most wobble. A
        // latitude below this line therefore can never join the cap. Example: reach 0.3 gives cap
        // 0.7 and wobble 0.39, so points below |y| 0.21 return at once.
        if (lat < cap - wobble - 0.1f)
        {
            return colour;
        }

        // The large-scale wander and the finer jag share stream 11's offsets but differ in
        // frequency and constant offset. Together they make the ragged cap edge.
        float wander = Fbm(x * 1.5f + c.Ox(11) + 37.1f, y * 0.6f + c.Oy(11), z * 1.5f + c.Oz(11) + 13.3f, 3, 0.5f);
        float jag = Fbm(x * 4.5f + c.Ox(11), y * 1.2f + c.Oy(11) + 5f, z * 4.5f + c.Oz(11), c.OctavesFor(4.5f, 4), 0.5f);
        float edge = Math.Clamp(0.65f * wander + 0.35f * jag, -1f, 1f);
        float membership = SmoothStep(cap - 0.1f, cap + 0.1f, lat + wobble * edge);
        float hemispheres = Fbm(x * 7f + c.Ox(9) + 3f, y * 2.5f + c.Oy(9), z * 7f + c.Oz(9), c.OctavesFor(7f, 3), 0.5f);
        // A third field breaks the cap into patches. Adding 0.9·membership keeps the cap's solid
        // core from being cut away.
        membership *= SmoothStep(-0.55f, 0.1f, hemispheres + 0.9f * membership - 0.25f) * (0.6f + 0.25f * membership);
        if (membership <= 0f)
        {
            return colour;
        }

        float thickness = SmoothStep(0.55f, 0.92f, Ridged(x * 4f + c.Ox(7), y * 1.6f + c.Oy(7), z * 4f + c.Oz(7), 2));
        Rgb toned = Rgb.Mix(frost, colour.Lighter(0.35f), 0.25f) * (1f - 0.14f * thickness) * (1f + 0.08f * jag);
        // The reversed edges on the second smooth step make this factor fall as membership rises.
        // Fracture lightening therefore appears only in the cap's mid-membership fringe, not in
        // its core or outside it.
        float fracture = SmoothStep(0.15f, 0.55f, membership) * SmoothStep(0.95f, 0.6f, membership);
        toned = Rgb.Mix(toned, colour.Lighter(0.2f), 0.3f * fracture);
        return Rgb.Mix(colour, toned, membership);
    }

    /// <summary>The angular radius of the eyeball region, growing with the ocean level.</summary>
    private static float EyeballRadius(Context c)
    {
        // Example: an ocean level of 0 gives 0.3 rad, and a level of 0.5 gives 0.75 rad.
        return 0.3f + 0.9f * c.OceanLevel;
    }

    /// <summary>Places the eyeball's centre and rolls the eyeball world's layout.</summary>
    private static void PrepareEyeball(Context c)
    {
        uint h = c.SeedFor(18);
        // The coverage is the eye centre's distance from the view axis, so EyeZ below is sqrt(1 −
        // coverage²) and the centre stays on the unit sphere.
        float coverage = RollBetween(ref h, 0.2f, 0.62f);
        float spread = RollBetween(ref h, -0.6f, 0.6f);
        // The base direction points down and to the left in the (u, w) plane. The spread turns it
        // by up to ±0.6 rad before the picture tilt rotates it into screen space.
        float lobeAngle = MathF.Atan2(-0.8f, -0.6f) + spread;
        float u = MathF.Cos(lobeAngle) * coverage;
        float w = MathF.Sin(lobeAngle) * coverage;
        c.EyeX = u * c.TiltCos - w * c.TiltSin;
        c.EyeY = -(u * c.TiltSin + w * c.TiltCos);
        c.EyeZ = MathF.Sqrt(MathF.Max(0f, 1f - coverage * coverage));
        // PrepareTerra(c, true) must run before the cast below, because it is what places a
        // TerraWorld in c.Data. The eye rolls after it continue from the same hash stream.
        PrepareTerra(c, true);
        TerraWorld world = (TerraWorld)c.Data!;
        world.EyeElong = RollBetween(ref h, 0f, 0.38f);
        world.EyeAngle = Roll(ref h) * MathF.PI;
        world.EyeLobes = RollBetween(ref h, 0.08f, 0.3f);
        world.NightKind = Roll(ref h);
    }

    /// <summary>
    /// An eyeball world: the shared terrain shaped around a lobed central region, textured land and
    /// sea ice beyond its rim, and the surface darkening towards the far side.
    /// </summary>
    private static Rgb Eyeball(Context c, float x, float y, float z)
    {
        TerraWorld world = (TerraWorld)c.Data!;
        float t = c.Turbulence;
        float coverage = EyeballRadius(c);
        // The dot product is clamped before Acos, so rounding just past ±1 cannot produce NaN. The
        // result is the great-circle angle to the eye centre.
        float angle = MathF.Acos(Math.Clamp(x * c.EyeX + y * c.EyeY + z * c.EyeZ, -1f, 1f));
        // the lobed outline, measured in the frame of the last cyclone
        ref Cyclone core = ref world.Cyclones[world.CycloneCount - 1];
        // This reads the last cyclone, so CycloneCount must be at least 1 or the index −1 throws.
        float projection = x * core.Ux + y * core.Uy + z * core.Uz;
        float along = MathF.Atan2(x * core.Vx + y * core.Vy + z * core.Vz, projection) - world.EyeAngle;
        // The cos(2·along) term stretches the outline two-fold about EyeAngle. The noise term adds
        // irregular lobes on top.
        float lobedness = 1f + world.EyeElong * MathF.Cos(2f * along) + world.EyeLobes * TNoise(x * 1.3f + c.Ox(2) + 3f, y * 1.3f + c.Oy(2), z * 1.3f + c.Oz(2));
        float wander = (0.05f + 0.22f * t) * TFbm(x * 3f + c.Ox(2), y * 3f + c.Oy(2), z * 3f + c.Oz(2), c.OctavesFor(3f, 4), 0.5f);
        float radial = angle * lobedness + wander;
        // the shared terrain
        float towers, witness, exposure, graphiteFade;
        float elevation = TerraField(c, world, x, y, z, Math.Max(1, c.OctavesFor(world.NoiseFreq, 8) - 1),
            out witness, out towers, out exposure, out graphiteFade, TerraLimbFineFade(c, z));
        // The stretch drops by up to 1.7 as radial moves out from 0 to 2.1 times the eye radius.
        float stretch = TitanStretch - 1.7f * SmoothStep(0f, coverage * 2.1f, radial);
        // The reversed edges make the sea-level offset largest at the eye centre. It falls to zero
        // by half the radius and is scaled up by the world's wetness.
        float seaLevel = 0.62f - TitanSeaDepth * SmoothStep(coverage * 0.5f, 0f, radial) * (1f + world.Wet);
        float shelfWeight;
        Rgb colour = TerraSurface(c, world, x, y, z, elevation, graphiteFade, witness, towers, exposure, stretch, seaLevel, out shelfWeight);
        colour = Rgb.Mix(colour, world.Shelf, 0.3f * (1f - SmoothStep(0f, coverage, radial)) * shelfWeight);
        float rimWidth = 0.24f + 0.25f * t;
        // Example: t = 0 and coverage 0.75 give a rim width of 0.24. The land mask then ramps from
        // radial 0.702 to 0.99.
        float landMask = SmoothStep(coverage - rimWidth * 0.2f, coverage + rimWidth, radial);
        // The haze uses the plain angle without lobes, so far-side darkening is circular about the
        // eye. It runs from the eye's radius out to the antipode at π.
        float haze = SmoothStep(coverage, MathF.PI, angle);
        if (landMask > 0f)
        {
            // beyond the rim: textured badlands and sea ice
            float texture = TFbm(x * BadlandsHillFrequency + c.Ox(9), y * BadlandsHillFrequency + c.Oy(9), z * BadlandsHillFrequency + c.Oz(9), c.OctavesFor(BadlandsHillFrequency, 3), 0.5f);
            // The term landMask·(1 − landMask)·4 is 1 at a mask of 0.5 and 0 at either end. The
            // texture therefore only roughens the transition band.
            float tile = Saturate(landMask + 0.3f * texture * landMask * (1f - landMask) * 4f);
            if (shelfWeight > 0.001f)
            {
                colour = Rgb.Mix(colour, TerraSeaIce(c, world, x, y, z, colour, tile), shelfWeight);
            }

            // some worlds darken their rock towards the far side
            if (world.NightKind >= 0.6f && world.NightKind < 0.85f)
            {
                colour = Rgb.Mix(colour, colour * world.Rock * 1.6f, 0.55f * haze * (1f - shelfWeight));
            }

            colour *= 1f - TerraRidgeShare * haze;
        }

        float liftStrength = 0.5f * (1f - IceLayoutShare * SmoothStep(coverage, coverage + 0.5f, angle));
        Rgb finished = TerraFinish(c, world, x, y, z, colour, shelfWeight * (1f - landMask), landMask, liftStrength);
        float groundStrength = TerraGroundDetail(c, world, x, y, z, elevation, shelfWeight * (1f - landMask), landMask * (1f - shelfWeight));
        // Micro detail is applied only to exposed land, not to sea ice. Its own offsets come from
        // stream 3 with constant shifts.
        float microStrength = landMask * (1f - shelfWeight) * MicroDetail(c, x, y, z, c.Ox(3) + 41f, c.Oy(3) + 9f, c.Oz(3) + 5f, 0.1f, 0.03f);
        float surfaceDetail = groundStrength * (1f - landMask * 0.5f) + microStrength;
        return (finished * (1f + surfaceDetail)).Clamped();
    }

    /// <summary>A deterministic direction, its z squashed by <paramref name="zScale"/> before it is
    /// normalised.</summary>
    private static void RandomDirection(ref uint h, float zScale, out float x, out float y, out float z)
    {
        // The stream advances three times and the caller's h keeps the new state, so each call
        // consumes three draws from the shared sequence.
        h = Next(h);
        x = Unit(h) * 2f - 1f;
        h = Next(h);
        y = Unit(h) * 2f - 1f;
        h = Next(h);
        // z is scaled before normalising. A zScale below 1 pulls directions towards the x–y plane,
        // and 0 keeps them in it.
        z = (Unit(h) * 2f - 1f) * zScale;
        float inverse = 1f / MathF.Max(MathF.Sqrt(x * x + y * y + z * z), 0.001f);
        x *= inverse;
        y *= inverse;
        z *= inverse;
    }

    private static float Draw(ref uint h)
    {
        // The hash advances before it is read, so successive calls never return the same draw
        // twice.
        h = Next(h);
        return Unit(h);
    }

    private static float Draw(ref uint h, float low, float high)
    {
        return low + (high - low) * Draw(ref h);
    }

    /// <summary>Worley cell noise: the distance to the nearest feature point, the second-nearest in
    /// <paramref name="f2"/> and the nearest point's hash in <paramref name="nearest"/>.</summary>
    private static float WorleyCell(float x, float y, float z, uint seed, out float f2, out uint nearest)
    {
        // Turn changes the coordinates before the cells are found, so the feature lattice is not
        // aligned with the input axes.
        Turn(ref x, ref y, ref z);
        int cx = FastFloor(x), cy = FastFloor(y), cz = FastFloor(z);
        float best = 9f, second = 9f;
        nearest = 0;
        // The search covers the 27 cells around the sample. Each cell holds one feature point, set
        // by three successive draws from that cell's hash.
        for (int k = -1; k <= 1; k++)
        {
            for (int j = -1; j <= 1; j++)
            {
                for (int i = -1; i <= 1; i++)
                {
                    int px = cx + i, py = cy + j, pz = cz + k;
                    uint h = Hash(px, py, pz, seed);
                    uint stream = h;
                    float dx = px + Unit(stream) - x;
                    stream = Next(stream);
                    float dy = py + Unit(stream) - y;
                    stream = Next(stream);
                    float dz = pz + Unit(stream) - z;
                    // Distances are compared squared and only the two winners get a square root at
                    // the end.
                    float d = dx * dx + dy * dy + dz * dz;
                    if (d < best)
                    {
                        second = best;
                        best = d;
                        // The winning cell's hash is returned so the caller can give every cell
                        // its own stable value.
                        nearest = h;
                    }
                    else if (d < second)
                    {
                        second = d;
                    }
                }
            }
        }

        f2 = MathF.Sqrt(second);
        return MathF.Sqrt(best);
    }

    /// <summary>The difference of an fBm field across one small step: its relief under a fixed light
    /// direction.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    private static float Relief(float x, float y, float z, float frequency, float ox, float oy, float oz, int octaves, float step)
    {
        float here = Fbm(x * frequency + ox, y * frequency + oy, z * frequency + oz, octaves, 0.5f);
        // The step goes along (−0.6, 0.8), the same direction MicroDetail uses, so both reliefs
        // are lit from one side.
        float left = Fbm((x + -0.6f * step) * frequency + ox, (y + 0.8f * step) * frequency + oy, z * frequency + oz, octaves, 0.5f);
        return here - left;
    }

    /// <summary>Lineae worlds use the ice-shell set-up.</summary>
    private static void PrepareLineae(Context c)
    {
        PrepareIceShell(c);
    }

    /// <summary>The slow, warped field that separates old ice from young.</summary>
    private static float IceAgeField(Context c, float x, float y, float z)
    {
        IceShell shell = (IceShell)c.Data!;
        float freq = shell.AgeFreq;
        // Two low-frequency fBm samples warp the age field's coordinates. z is shifted by their
        // difference, so no third sample is needed.
        float warpX = Fbm(x * 2.7f + shell.Oz(0), y * 2.7f + shell.Ox(0), z * 2.7f + shell.Oy(0), 2, 0.5f);
        float warpY = Fbm(x * 2.7f + shell.Oy(1), y * 2.7f + shell.Oz(1), z * 2.7f + shell.Ox(1), 2, 0.5f);
        return Fbm((x + 0.22f * warpX) * freq + shell.Ox(0), (y + 0.22f * warpY) * freq + shell.Oy(0), (z + 0.22f * (warpX - warpY)) * freq + shell.Oz(0), 3, 0.5f);
    }

    /// <summary>The field that places smooth plains.</summary>
    private static float IceSmoothField(Context c, float x, float y, float z)
    {
        IceShell shell = (IceShell)c.Data!;
        return Fbm(x * shell.SmoothFreq + shell.Ox(1), y * shell.SmoothFreq + shell.Oy(1), z * shell.SmoothFreq + shell.Oz(1), 3, 0.5f);
    }

    /// <summary>The field that places chaos terrain, where the ice has broken into jostled blocks.</summary>
    private static float IceChaosField(Context c, float x, float y, float z)
    {
        IceShell shell = (IceShell)c.Data!;
        return Fbm(x * shell.ChaosFreq + shell.Ox(2), y * shell.ChaosFreq + shell.Oy(2), z * shell.ChaosFreq + shell.Oz(2), 3, 0.5f);
    }

    /// <summary>The low-frequency field that places grooved terrain.</summary>
    private static float IceGrooveField(Context c, float x, float y, float z)
    {
        IceShell shell = (IceShell)c.Data!;
        return Fbm(x * 1.5f + shell.Ox(3), y * 1.5f + shell.Oy(3), z * 1.5f + shell.Oz(3), 3, 0.5f);
    }

    private static void PrepareIceShell(Context c)
    {
        IceShell shell = new();
        // Every shell parameter comes from stream 40 in a fixed order. Drawing one more or one
        // fewer value anywhere shifts all later values.
        uint h = c.SeedFor(40);
        // Noise-field offsets.
        for (int i = 0; i < shell.Off.Length; i++) { shell.Off[i] = Draw(ref h) * 64f; }

        // c.Data must hold the shell before the Quantile calls below. IceAgeField, IceSmoothField
        // and IceChaosField cast c.Data to IceShell and read the frequencies set just before them.
        c.Data = shell;
        // The regime draw picks one of seven surface types by its cut points. For example, a draw
        // of 0.4 falls in the grooved branch.
        float regime = Draw(ref h);
        bool smoothRegime = false;
        float ancientShare, smoothShare, grooveShare, turbulence, lineaDensity, dichotomy;
        if (regime < 0.2f)
        {
            // A mixed surface, densely cracked.
            ancientShare = Draw(ref h, 0.04f, 0.25f);
            smoothShare = Draw(ref h, 0.15f, 0.4f);
            grooveShare = Draw(ref h, 0.2f, 0.5f);
            turbulence = Draw(ref h, 0.25f, 0.55f);
            lineaDensity = Draw(ref h, 1f, 1.3f);
            dichotomy = 0f;
        }
        else if (regime < 0.34f)
        {
            // Smooth plains dominate; the first linea becomes a banded patch.
            ancientShare = Draw(ref h, 0.15f, 0.35f);
            smoothShare = Draw(ref h, 0.5f, 0.8f);
            grooveShare = Draw(ref h, 0.1f, 0.3f);
            turbulence = Draw(ref h, 0f, 0.15f);
            lineaDensity = Draw(ref h, 0.5f, 0.8f);
            dichotomy = 0f;
            smoothRegime = true;
        }
        else if (regime < 0.52f)
        {
            // Grooved terrain dominates.
            ancientShare = Draw(ref h, 0.35f, 0.6f);
            smoothShare = Draw(ref h, 0.05f, 0.2f);
            grooveShare = Draw(ref h, 0.65f, 0.95f);
            turbulence = Draw(ref h, 0f, 0.1f);
            lineaDensity = Draw(ref h, 0.2f, 0.5f);
            dichotomy = Draw(ref h, 0f, 0.3f);
        }
        else if (regime < 0.66f)
        {
            // Almost entirely old ice with sparse lineae.
            ancientShare = Draw(ref h, 0.85f, 1f);
            smoothShare = 0.05f;
            grooveShare = 0f;
            turbulence = 0f;
            lineaDensity = Draw(ref h, 0.05f, 0.3f);
            dichotomy = Draw(ref h, 0f, 0.2f);
        }
        else if (regime < 0.8f)
        {
            // Young ice, mostly smooth plains.
            ancientShare = Draw(ref h, 0f, 0.12f);
            smoothShare = Draw(ref h, 0.6f, 0.9f);
            grooveShare = Draw(ref h, 0f, 0.3f);
            turbulence = Draw(ref h, 0f, 0.12f);
            lineaDensity = Draw(ref h, 0.2f, 0.6f);
            dichotomy = 0f;
        }
        else if (regime < 0.92f)
        {
            // Chaos terrain dominates.
            ancientShare = Draw(ref h, 0.05f, 0.3f);
            smoothShare = Draw(ref h, 0.1f, 0.3f);
            grooveShare = Draw(ref h, 0f, 0.3f);
            turbulence = Draw(ref h, 0.55f, 0.85f);
            lineaDensity = Draw(ref h, 0.6f, 1f);
            dichotomy = 0f;
        }
        else
        {
            // A strong contrast between the two hemispheres.
            ancientShare = Draw(ref h, 0.45f, 0.7f);
            smoothShare = Draw(ref h, 0.1f, 0.3f);
            grooveShare = Draw(ref h, 0f, 0.2f);
            turbulence = 0f;
            lineaDensity = Draw(ref h, 0.1f, 0.4f);
            dichotomy = Draw(ref h, 0.7f, 1f);
        }

        // Every regime except the nearly all-old one gets at least some chaos. That extra draw is
        // taken only here, so it also moves the draws that follow.
        if (ancientShare < 0.8f)
        {
            turbulence = MathF.Max(turbulence, Draw(ref h, 0.12f, 0.3f));
        }

        // The slow layout: tones, grooves, blocks and streaks.
        shell.AncientShare = ancientShare;
        shell.WebFreq = Draw(ref h, 5f, 9f);
        // One or two draws are consumed, depending on whether the web is switched on.
        shell.WebAmount = Draw(ref h) < 0.65f ? Draw(ref h, 0.5f, 1f) : 0f;
        shell.ToneFreq = Draw(ref h, 1.4f, 3.4f);
        shell.ToneContrast = Draw(ref h, 0.7f, 1.5f);
        shell.Warp = Draw(ref h, 0.12f, 0.4f);
        shell.AgeFreq = Draw(ref h, 0.8f, 1.9f);
        shell.AncientDark = Draw(ref h, 0.5f, 0.95f);
        shell.SmoothFreq = Draw(ref h, 0.9f, 2.2f);
        shell.GrooveFreq = Draw(ref h, 22f, 56f);
        shell.GrooveFreqB = shell.GrooveFreq * Draw(ref h, 0.7f, 1.3f);
        shell.GrooveBend = Draw(ref h, 0.14f, 0.38f);
        shell.GrooveStrength = Draw(ref h, 0.05f, 0.12f);
        shell.CrossGrooves = Draw(ref h) < 0.4f;
        RandomDirection(ref h, 0.4f, out shell.GAx, out shell.GAy, out shell.GAz);
        RandomDirection(ref h, 0.4f, out shell.GBx, out shell.GBy, out shell.GBz);
        shell.ChaosFreq = Draw(ref h, 1.1f, 2.4f);
        shell.BlockFreq = Draw(ref h, 4f, 9f);
        shell.BlockSeed = Next(h);
        shell.ChaosShare = turbulence;
        shell.StreakAmt = Draw(ref h) < 0.35f ? Draw(ref h, 0.4f, 1f) : Draw(ref h, 0f, 0.25f);
        RandomDirection(ref h, 0.5f, out shell.SAx, out shell.SAy, out shell.SAz);
        shell.TintAmt = Draw(ref h, 0.15f, 0.6f);
        shell.DichAmt = dichotomy;
        RandomDirection(ref h, 0.3f, out shell.DAx, out shell.DAy, out shell.DAz);
        shell.CraterScale = Draw(ref h, 0.6f, 1.2f);
        shell.Relief = Draw(ref h, 0.5f, 1f);
        // Each level is derived from 1 minus the wanted share. For example, an ancient share of
        // 0.3 passes 0.7.
        shell.AgeLevel = Quantile(c, IceAgeField, 1f - Saturate(ancientShare));
        shell.SmoothLevel = Quantile(c, IceSmoothField, 1f - Saturate(smoothShare));
        shell.GrooveLevel = Quantile(c, IceGrooveField, 1f - Saturate(0.15f + 0.85f * grooveShare));
        float turbulent = Saturate(turbulence * (0.15f + 0.85f * c.Turbulence));
        // A near-zero turbulence sets a fixed 9 and skips the Quantile call.
        shell.ChaosLevel = turbulent <= 0.005f ? 9f : Quantile(c, IceChaosField, 1f - turbulent);
        // The lineae.
        int count = Math.Clamp((int)MathF.Round((1.5f + c.Cracks * 6f) * lineaDensity), c.Cracks > 0.02f ? 1 : 0, 9);
        IceLinea[] lines = new IceLinea[IceLineaMaximum];
        int lineCount = 0;
        // The width scale runs from 0.7 at Cracks 0 to 1.6 at Cracks 1.
        float cleanness = 0.7f + 0.9f * c.Cracks;

        for (int i = 0; i < count && lineCount < 9; i++)
        {
            float kindDraw = Draw(ref h);
            // Draws below 0.3 give Thin, below 0.5 Band, below 0.62 Fresh, and the rest Cycloid.
            // Fresh takes the default reach below.
            IceLineaKind kind = kindDraw < 0.3f ? IceLineaKind.Thin : kindDraw < 0.5f ? IceLineaKind.Band : kindDraw < 0.62f ? IceLineaKind.Fresh : IceLineaKind.Cycloid;
            float ax, ay, az;
            RandomDirection(ref h, 0.35f, out ax, out ay, out az);
            float bx, by, bz;
            RandomDirection(ref h, 0f, out bx, out by, out bz);
            float frequency = Draw(ref h, 2.2f, 8.5f);
            float bend = Draw(ref h, 0.35f, 1.1f);
            float strength = Draw(ref h, 0.6f, 0.95f);
            float seedX, seedY, seedZ;
            RandomDirection(ref h, 0f, out seedX, out seedY, out seedZ);
            float seedRadial = Draw(ref h) * 40f;
            // Half the lineae get a latitude fade from 0.5 to 0.95, and the rest get 0.
            float fade = Draw(ref h) < 0.5f ? Draw(ref h, 0.5f, 0.95f) : 0f;
            float reach;
            switch (kind)
            {
                case IceLineaKind.Thin: reach = Draw(ref h, 0.004f, 0.009f); break;
                case IceLineaKind.Band: reach = Draw(ref h, 0.008f, 0.015f); break;
                case IceLineaKind.Cycloid: reach = Draw(ref h, 0.004f, 0.008f); break;
                default: reach = Draw(ref h, 0.004f, 0.008f); break;
            }

            float width = reach;

            // Only the first linea of a smooth regime becomes a patch. It uses one loop iteration
            // but adds three to five lines, still capped by the room left in the nine.
            if (smoothRegime && i == 0)
            {
                // A patch of parallel bands, each turned slightly from the last.
                float centreX, centreY, centreZ;
                RandomDirection(ref h, 0.2f, out centreX, out centreY, out centreZ);
                // The centre's z is forced positive and at least 0.4, and the vector is not
                // renormalised afterwards.
                centreZ = MathF.Abs(centreZ) + 0.4f;
                int bands = Math.Min(3 + (int)(Draw(ref h) * 3f), 9 - lineCount);
                float bandFrequency = Draw(ref h, 0.22f, 0.4f);
                for (int band = 0; band < bands; band++)
                {
                    lines[lineCount++] = new IceLinea
                    {
                        AxisX = ax,
                        AxisY = ay,
                        AxisZ = az,
                        Frequency = MathF.PI / bandFrequency,
                        Bend = bend * 0.5f,
                        PatchX = seedX,
                        PatchY = seedY,
                        PatchZ = seedRadial,
                        CentreX = centreX,
                        CentreY = centreY,
                        CentreZ = centreZ,
                        PatchReach = Draw(ref h, 0.3f, 0.5f),
                        Width = width * 1.3f * cleanness,
                        Strength = 0.85f,
                        Kind = IceLineaKind.Fresh,
                    };
                    // Each band's axis is nudged by up to ±0.02 in x and y, then renormalised. The
                    // bands therefore fan out slightly instead of running exactly parallel.
                    ax += (Draw(ref h) - 0.5f) * 0.04f;
                    ay += (Draw(ref h) - 0.5f) * 0.04f;
                    float inverse = 1f / MathF.Sqrt(ax * ax + ay * ay + az * az);
                    ax *= inverse;
                    ay *= inverse;
                    az *= inverse;
                }
            }
            else
            {
                lines[lineCount++] = new IceLinea
                {
                    AxisX = ax,
                    AxisY = ay,
                    AxisZ = az,
                    TX = bx,
                    TY = by,
                    TZ = bz,
                    CycloidK = Draw(ref h, 2.5f, 5f),
                    CycloidA = kind == IceLineaKind.Cycloid ? Draw(ref h, 0.5f, 1.1f) : 0f,
                    LatFade = fade,
                    Frequency = frequency,
                    Bend = kind == IceLineaKind.Cycloid ? bend * 0.4f : bend,
                    PatchX = seedX,
                    PatchY = seedY,
                    PatchZ = seedRadial,
                    PatchReach = -1f,
                    Width = width * cleanness,
                    Strength = strength,
                    Stain = Draw(ref h),
                    Kind = kind,
                };
            }
        }

        // A few branching lineae in local patches.
        {
            // Branch lineae appear only when Cracks exceeds 0.05. The draw yields zero to two of
            // them, bounded by the array's capacity.
            int secondary = c.Cracks > 0.05f ? (int)(Draw(ref h) * 3f) : 0;
            for (int i = 0; i < secondary && lineCount < IceLineaMaximum; i++)
            {
                float seedX, seedY, seedZ;
                RandomDirection(ref h, 0.5f, out seedX, out seedY, out seedZ);
                // As with the band patch, the centre gets a positive z of at least 0.3 without
                // renormalisation.
                seedZ = MathF.Abs(seedZ) + 0.3f;
                float ax, ay, az;
                RandomDirection(ref h, 0.35f, out ax, out ay, out az);
                float bx, by, bz;
                RandomDirection(ref h, 0f, out bx, out by, out bz);
                lines[lineCount++] = new IceLinea
                {
                    AxisX = ax,
                    AxisY = ay,
                    AxisZ = az,
                    TX = bx,
                    TY = by,
                    TZ = bz,
                    CycloidK = Draw(ref h, 8f, 14f),
                    CycloidA = Draw(ref h, 0.2f, 0.6f),
                    Frequency = Draw(ref h, 13f, 22f),
                    Bend = Draw(ref h, 0.8f, 1.6f),
                    PatchX = Draw(ref h) * 40f,
                    PatchY = Draw(ref h) * 40f,
                    PatchZ = Draw(ref h) * 40f,
                    CentreX = seedX,
                    CentreY = seedY,
                    CentreZ = seedZ,
                    PatchReach = Draw(ref h, 0.25f, 0.45f),
                    Width = Draw(ref h, 0.0025f, 0.004f),
                    Strength = 0.5f,
                    Kind = IceLineaKind.Branch,
                };
            }
        }

        shell.Lines = lines;
        // The array keeps IceLineaMaximum slots, and only the first LineaCount entries are filled.
        // Later slots keep their default values.
        c.LineaCount = lineCount;
    }
}
