/*
 * Supplies the spherical and planar shading helpers, map bakes and orientation maths used by the
 * body art baker. Context.Sphere decides whether a point is measured in flat view-plane
 * coordinates or as an angular offset on the unit sphere. In sphere mode, SphereOffset turns each
 * lattice centre into a distance plus east/north tangent coordinates, which then feed the same
 * per-cell routines the planar path uses: BoulderCell, BasinCell, SmallCraterCell and the crater
 * cells. Light comes from the (-0.6, 0.8) direction in that tangent plane. OrientationFacing and
 * FaceOf convert between face angles and row-major 3x3 matrices, which BakeOrientedInto and
 * OrientedContentKey consume.
 */
using System;
using System.Runtime.CompilerServices;

namespace GarleZa.Core.Bodies;

public static partial class PlanetArtBaker
{
    /// <summary>
    /// Shades one boulder of radius r whose centre is offset by (dx, dy), all in lattice-cell
    /// units. mx and my seed its shape. lightDot and lightCross are the offset projected onto the
    /// light direction and onto its perpendicular. Inside the outline it adds faceted dome
    /// lighting; outside, a contact skirt and a cast shadow. Contributions go into shade, scaled by
    /// s.Relief, while bright only ever rises.
    /// </summary>
    private static void BoulderCell(in BoulderSpec s, int level, float r, float distance, float dx, float dy, float mx, float my, float lightDot, float lightCross, ref float shade, ref float bright)
    {
        // phase feeds several Fract(phase * k) calls, giving a set of per-boulder values in [0,1)
        // that stay repeatable for the same cell and level.
        float phase = mx * 3.713f + my * 1.917f + level * 0.37f;
        // Fract lies in [0,1), so sides is 5, 6 or 7. For example, Fract = 0.8 gives 2.4, which
        // truncates to 2 and yields 7 sides.
        int sides = 5 + (int)(Fract(phase) * 3f);
        float sector = MathF.Tau / sides;
        float spin = Fract(phase * 7.31f) * MathF.Tau;
        float aspect = 0.62f + 0.38f * Fract(phase * 3.17f);
        float heading = Fract(phase * 5.43f) * MathF.Tau;
        float cosHeading = MathF.Cos(heading);
        float sinHeading = MathF.Sin(heading);
        float along = dx * cosHeading + dy * sinHeading;
        // Dividing by aspect, which lies in [0.62,1), stretches the across axis so the boulder is
        // elongated along heading.
        float across = (dy * cosHeading - dx * sinHeading) / aspect;
        float radial = MathF.Sqrt(along * along + across * across);
        float angle = MathF.Atan2(across, along) + spin;
        float face = MathF.Floor(angle / sector);
        float withinFace = angle - face * sector;
        // For a regular polygon with circumradius 1, this ratio is its edge distance at the given
        // angle. It equals cos(pi/sides) at the middle of a face and 1 at a corner.
        float polygon = MathF.Cos(MathF.PI / sides) / MathF.Cos(withinFace - sector * 0.5f);
        float roughness = 0.12f + 0.2f * Fract(phase * 9.7f);
        float wobble = 1f + roughness * 1.1f * Noise(dx / r * 1.1f + mx * 5.3f, dy / r * 1.1f + my * 2.7f, level * 2.1f);
        wobble *= 1f + s.Angular * 0.35f * Noise(dx / r * 2.3f + my * 6.1f, dy / r * 2.3f + mx * 4.7f, level * 1.9f + 21f);
        // q is the radius normalised to the outline. Angular pulls the outline from a circle
        // toward the polygon by 60 to 95 percent, and the noise wobble roughens it. The boulder
        // body is where q < 1.
        float q = radial / (r * (1f + (polygon - 1f) * (0.6f + 0.35f * s.Angular)) * wobble);
        float shadowLength = 0.7f + 0.7f * Fract(phase * 11.3f);

        if (q < 1f)
        {
            float dome = MathF.Sqrt(1f - q * q);
            float facePosition = withinFace / sector;
            float tilt = FaceTilt(phase, (int)face, sides);
            float nextTilt = FaceTilt(phase, (int)face + 1, sides);
            float previousTilt = FaceTilt(phase, (int)face - 1, sides);
            // Near either end of a face, the tilt is blended halfway toward the neighbouring
            // face's tilt, so the edges between facets turn gradually instead of stepping.
            float facet = tilt + (nextTilt - tilt) * SmoothStep(0.55f, 1f, facePosition) * 0.5f + (previousTilt - tilt) * SmoothStep(0.45f, 0f, facePosition) * 0.5f;
            // Facets fade out toward the centre, leaving the top (q below 0.1) as a smooth dome.
            facet *= SmoothStep(0.1f, 0.6f, q);
            float grain = 0.2f * Noise(dx / r * 5.2f + mx * 9.1f, dy / r * 5.2f + my * 4.3f, level * 3.3f + 5f)
                + 0.1f * Noise(dx / r * 11.5f + my * 3.9f, dy / r * 11.5f + mx * 6.1f, level * 1.3f + 9f);
            if (s.Angular > 0f)
            {
                // Raises the dome toward a plateau: min(dome*1.6, 1) is flat-topped, and Angular
                // mixes up to 60 percent of it in.
                dome += (MathF.Min(dome * 1.6f, 1f) - dome) * 0.6f * s.Angular;
                facet *= 1f + 1.2f * s.Angular;
                grain *= 1f + 1.5f * s.Angular;
            }

            // lightDot / r is positive on the side facing the light. 0.707 is the baseline that
            // lit is measured against in the next lines.
            float lit = lightDot / r * 0.5f + dome * 0.707f + facet + grain * (0.4f + 0.6f * q);
            float tone = (Fract(phase * 13.7f) - 0.5f) * 0.4f;
            // body is 1 in the interior and falls to 0 at the outline. Angular boulders use a
            // narrower edge band, from q = 0.9 instead of 0.78.
            float body = SmoothStep(1f, s.Angular > 0f ? 0.9f : 0.78f, q);
            // Toward the outline (body near 0), the -0.3 term darkens the edge of the boulder.
            shade += (((lit - 0.707f) * 1.1f + tone * body) * body - 0.3f * (1f - body)) * s.Relief;
            bright = MathF.Max(bright, SmoothStep(0.5f, 1f, lit) * 0.35f);
            return;
        }

        // The skirt darkens ground from q = 1 out to q = 1.6. Squaring it keeps the darkening
        // tight against the boulder.
        float skirt = SmoothStep(1.6f, 1f, q);
        shade -= (0.16f - 0.07f * s.Angular) * s.Relief * skirt * skirt;

        // away is how far the point lies on the unlit side, in boulder radii. sideways is its
        // perpendicular offset.
        float away = -lightDot / r;
        float sideways = lightCross / r;
        // A cast shadow is drawn only between 0.3 and 2 radii behind the boulder.
        if (away > 0.3f && away < 2f)
        {
            // The shadow band narrows with distance but never below 0.55 radii. reach ends it
            // between 1.2 and about 1.69 radii, since shadowLength is in [0.7,1.4).
            float width = MathF.Max(1f - 0.25f * away, 0.55f);
            float band = SmoothStep(width * 1.25f, width * 0.35f, MathF.Abs(sideways));
            float reach = 1f - SmoothStep(0.7f, 1.2f + 0.7f * (shadowLength - 0.7f), away);
            shade -= 0.4f * band * reach * SmoothStep(0.3f, 0.6f, away) * s.Relief;
        }
    }

    /// <summary>
    /// Adds fine directional grain from three rotated octaves of noise. It is skipped entirely once
    /// a pixel covers more than 0.02 units.
    /// </summary>
    private static float RegolithGravel(Context c, float x, float y, float z)
    {
        if (c.Pixel > 0.02f)
        {
            return 0f;
        }

        // Each octave estimates the slope toward the light as (here - toward) / (frequency *
        // step), using a finite difference 1.2 pixels long.
        float step = c.Pixel * 1.2f;
        float sum = 0f;
        float frequency = 70f;
        // Frequencies run 70, 182 and 473.2, with octave weights 1, 0.75 and 0.5.
        for (int octave = 0; octave < 3; octave++, frequency *= 2.6f)
        {
            // fade reaches 1 once an octave period spans at least 7 pixels and drops to 0 at 3.
            // For example, with c.Pixel = 0.002, octave 0 gives 1/(70*0.002) = 7.14, so fade = 1;
            // octave 1 gives 2.75, so it is skipped.
            float fade = Saturate((1f / (frequency * c.Pixel) - 3f) / 4f);
            if (fade <= 0f)
            {
                continue;
            }

            float offsetX = c.Ox(7) + octave * 17.3f;
            float offsetY = c.Oy(7) + octave * 9.1f;
            float offsetZ = c.Oz(7) + octave * 5.7f;
            (float sin, float cos) = GravelTilt[octave];
            // The GravelTilt pair rotates the point (the three rows are orthonormal), so the
            // octaves do not share lattice axes.
            float u = cos * x - sin * y;
            float v = sin * cos * x + cos * cos * y - sin * z;
            float w = sin * sin * x + sin * cos * y + cos * z;
            // The light direction (-0.6, 0.8, 0) is rotated the same way, so the difference is
            // still taken toward the light.
            float lightU = cos * -0.6f - sin * 0.8f;
            float lightV = sin * cos * -0.6f + cos * cos * 0.8f;
            float lightW = sin * sin * -0.6f + sin * cos * 0.8f;
            float here = TNoise(u * frequency + offsetX, v * frequency + offsetY, w * frequency + offsetZ);
            float toward = TNoise((u + lightU * step) * frequency + offsetX, (v + lightV * step) * frequency + offsetY, (w + lightW * step) * frequency + offsetZ);
            sum += (here - toward) / (frequency * step) * fade * (1f - 0.25f * octave);
        }

        return sum * 0.5f;
    }

    private static float Fract(float v)
    {
        // The result is in [0,1) for finite input, including negative values: -0.25 gives 0.75.
        return v - MathF.Floor(v);
    }

    /// <summary>
    /// Applies one basin to a point. Sphere mode measures the angular offset on the unit sphere;
    /// otherwise it uses the view-plane coordinates vx and vy. Points beyond 1.5 radii are left
    /// unchanged.
    /// </summary>
    private static void BasinShading(Context c, in Basin b, float x, float y, float z, float vx, float vy, ref float shade, ref float bright, ref float floor)
    {
        if (c.Sphere)
        {
            BasinShadingSphere(in b, x, y, z, ref shade, ref bright, ref floor);
            return;
        }

        float dx = vx - b.X;
        float dy = vy - b.Y;
        float distanceSquared = dx * dx + dy * dy;
        float reach = b.Radius * 1.5f;
        if (distanceSquared >= reach * reach)
        {
            return;
        }

        // The 1e-06 keeps the division defined at the basin centre. The last argument is the
        // cosine between the outward direction and the light direction.
        float distance = MathF.Sqrt(distanceSquared) + 1e-06f;
        BasinCell(in b, distance, dx, dy, (dx * -0.6f + dy * 0.8f) / distance, ref shade, ref bright, ref floor);
    }

    /// <summary>
    /// Adds basin shading at distance d with light cosine lit. floor records the strongest
    /// flat-floor weight seen, and bright the strongest peak highlight.
    /// </summary>
    private static void BasinCell(in Basin b, float d, float dx, float dy, float lit, ref float shade, ref float bright, ref float floor)
    {
        // Noise warps the outline by up to about 16 percent. Using b.X as the third noise
        // coordinate gives each basin its own outline.
        float q = d / b.Radius * (1f + 0.16f * Noise(dx / b.Radius * 1.4f + 7.1f, dy / b.Radius * 1.4f + 2.3f, b.X * 3f));
        if (q < 1f)
        {
            float wall = SmoothStep(0.45f, 1f, q);
            // -lit darkens the inner wall on the side toward the light and brightens the far wall.
            // The floor gets a flat 0.05 darkening.
            shade += (-lit * 0.5f * wall - 0.05f * (1f - wall)) * b.Depth;
            // The floor weight is 1 out to q = 0.3 and fades to 0 just past the rim, at q = 1.02.
            floor = MathF.Max(floor, 1f - SmoothStep(0.3f, 1.02f, q));
            if (b.Peak > 0f)
            {
                float peak = SmoothStep(0.3f, 0f, q);
                // ring is a band between q = 0.05 and 0.3 around the central peak. It is shaded by
                // lit, while the peak itself is lifted and brightened.
                float ring = SmoothStep(0.05f, 0.3f, q) * SmoothStep(0.3f, 0.1f, q);
                shade += (lit * -0.5f * ring + 0.1f * peak) * b.Peak;
                bright = MathF.Max(bright, peak * 0.4f * b.Peak);
            }
        }
        else if (q < 1.35f)
        {
            // The outer slope from q = 1 to 1.35 carries a reversed, weaker copy of the wall
            // shading.
            shade += -lit * 0.35f * b.Depth * (1f - SmoothStep(1f, 1.35f, q));
        }

        // A Gaussian rim centred at q = 1.04, applied at every q: at q = 1.04 ± 0.12 it is
        // exp(-0.96), about 0.38.
        float rim = MathF.Exp(-(q - 1.04f) * (q - 1.04f) / 0.015f);
        shade += (lit * 0.34f + 0.12f) * rim * b.Depth;
    }

    private static float Lerp01(float a, float b, float t)
    {
        return a + (b - a) * t;
    }

    private static void ValidateEquirectWidth(int widthPx)
    {
        // An even width keeps the 2:1 map exact, since height is widthPx / 2.
        if (widthPx < MinimumEquirectWidth || widthPx > 4096 || (widthPx & 1) != 0)
        {
            throw new ArgumentOutOfRangeException(nameof(widthPx), widthPx, $"A generated equirect map is an even {MinimumEquirectWidth} to 4096 pixels wide.");
        }
    }

    public static byte[] BakeEquirect(BodyGeneratedArt art, BodyAppearance appearance, int widthPx)
    {
        ArgumentNullException.ThrowIfNull(art);
        ValidateEquirectWidth(widthPx);
        // RGBA buffer of width * height * 4 bytes. For a width of 1024, that is 512 rows and
        // 2,097,152 bytes.
        byte[] rgba = new byte[widthPx * (widthPx / 2) * 4];
        BakeEquirectInto(art, appearance, widthPx, rgba, null);
        return rgba;
    }

    /// <summary>
    /// Fills rgba row by row with an equirectangular map. The buffer may be longer than needed.
    /// cancelled is passed through to each row.
    /// </summary>
    public static unsafe void BakeEquirectInto(BodyGeneratedArt art, BodyAppearance appearance, int widthPx, Span<byte> rgba, Func<bool> cancelled = null)
    {
        ArgumentNullException.ThrowIfNull(art);
        ValidateEquirectWidth(widthPx);
        int height = widthPx / 2;
        if (rgba.Length < widthPx * height * 4)
        {
            throw new ArgumentException("The buffer is smaller than the map.", nameof(rgba));
        }

        var context = new Context(art, appearance, widthPx, false, true);
        // Prepare must run on the context before any row is baked.
        Prepare(context);
        // When supersampled, each pixel averages a 2x2 grid of samples, so inverseSamples is 0.25.
        int samples = context.Supersampled ? 2 : 1;
        float inverseSamples = 1f / (samples * samples);
        int columns = widthPx * samples;
        float[] sinLon = new float[columns];
        float[] cosLon = new float[columns];
        for (int column = 0; column < columns; column++)
        {
            // Longitudes are sub-column centres from -pi to pi. With 4 columns they are -3pi/4,
            // -pi/4, pi/4 and 3pi/4.
            double lon = (column + 0.5) / columns * Math.Tau - Math.PI;
            sinLon[column] = (float)Math.Sin(lon);
            cosLon[column] = (float)Math.Cos(lon);
        }

        // The span is pinned and its address passed as nint, because the lambda cannot capture a
        // span. The address is valid only inside this block, so all rows must be baked before
        // ForEachRow returns.
        fixed (byte* pixels = rgba)
        {
            nint address = (nint)pixels;
            ForEachRow(context, height, (rowContext, row) =>
                BakeEquirectRow(rowContext, row, address, widthPx, height, samples, inverseSamples, sinLon, cosLon, cancelled));
        }
    }

    /// <summary>
    /// Builds the default row-major rotation from the context's tilt and pole angles: a turn about
    /// z by the tilt combined with a turn about x by the pole. The size of 16 only satisfies the
    /// Context constructor.
    /// </summary>
    public static float[] DefaultOrientation(BodyGeneratedArt art)
    {
        ArgumentNullException.ThrowIfNull(art);
        var context = new Context(art, null, 16, false);
        return new float[]
        {
            context.TiltCos, context.TiltSin, 0f,
            -context.PoleCos * context.TiltSin, context.PoleCos * context.TiltCos, context.PoleSin,
            context.PoleSin * context.TiltSin, -context.PoleSin * context.TiltCos, context.PoleCos,
        };
    }

    public static float[] FaceOrientation(BodyGeneratedArt art)
    {
        ArgumentNullException.ThrowIfNull(art);
        // Returns null when the art defines no face. Otherwise it builds the matrix that turns the
        // face toward the viewer.
        if (!art.HasFace)
        {
            return null;
        }

        return OrientationFacing(art.FaceLonDeg.Value, art.FaceLatDeg.Value, art.FaceRollDeg);
    }

    /// <summary>
    /// Returns a row-major matrix whose columns are right, up and forward, which is the layout
    /// FaceOf reads back. For example, lon = 0, lat = 0, roll = 0 gives forward (0,0,1), right
    /// (1,0,0) and up (0,1,0), the identity.
    /// </summary>
    public static float[] OrientationFacing(double lonDeg, double latDeg, double rollDeg)
    {
        double lon = lonDeg * Math.PI / 180.0;
        double lat = latDeg * Math.PI / 180.0;
        double roll = rollDeg * Math.PI / 180.0;

        // Longitude turns about y from +z toward +x: lon = 90 degrees gives forward (1,0,0) and
        // east (0,0,-1).
        double forwardX = Math.Cos(lat) * Math.Sin(lon);
        double forwardY = Math.Sin(lat);
        double forwardZ = Math.Cos(lat) * Math.Cos(lon);
        double eastX = Math.Cos(lon);
        double eastY = 0d;
        double eastZ = -Math.Sin(lon);
        double northX = -Math.Sin(lat) * Math.Sin(lon);
        double northY = Math.Cos(lat);
        double northZ = -Math.Sin(lat) * Math.Cos(lon);

        double cosRoll = Math.Cos(roll);
        double sinRoll = Math.Sin(roll);
        // Roll turns the right/up pair inside the tangent plane. A positive roll tilts up toward
        // east.
        double rightX = eastX * cosRoll - northX * sinRoll;
        double rightY = eastY * cosRoll - northY * sinRoll;
        double rightZ = eastZ * cosRoll - northZ * sinRoll;
        double upX = northX * cosRoll + eastX * sinRoll;
        double upY = northY * cosRoll + eastY * sinRoll;
        double upZ = northZ * cosRoll + eastZ * sinRoll;

        return new float[]
        {
            (float)rightX, (float)upX, (float)forwardX,
            (float)rightY, (float)upY, (float)forwardY,
            (float)rightZ, (float)upZ, (float)forwardZ,
        };
    }

    public static double PictureRotationForRoll(double rollDeg)
    {
        // Negates the roll and converts it to radians: 90 degrees becomes -pi/2.
        return -rollDeg * Math.PI / 180.0;
    }

    public static double RollWithoutPictureRotation(double rollDeg, double pictureRotationRad)
    {
        // Removes the picture rotation, converted to degrees, then wraps the result into (-180,
        // 180]. C# % keeps the sign of the dividend, hence both branches. For example, roll 170
        // with a picture rotation of -pi/6 gives 200, which becomes -160.
        double roll = (rollDeg - pictureRotationRad * 180.0 / Math.PI) % 360.0;
        if (roll > 180.0)
        {
            roll -= 360.0;
        }
        else if (roll <= -180.0)
        {
            roll += 360.0;
        }

        return roll;
    }

    /// <summary>
    /// Reverses OrientationFacing. It reads forward from column 2 and up from column 1, and returns
    /// longitude, latitude and roll in degrees.
    /// </summary>
    public static (double, double, double) FaceOf(ReadOnlySpan<float> m)
    {
        double forwardX = m[2];
        double forwardY = m[5];
        double forwardZ = m[8];
        // The clamp keeps Asin defined when float rounding pushes forwardY slightly past ±1.
        double lat = Math.Asin(Math.Clamp(forwardY, -1d, 1d));
        double lon = Math.Atan2(forwardX, forwardZ);

        double eastX = Math.Cos(lon);
        double eastZ = -Math.Sin(lon);
        double northX = -Math.Sin(lat) * Math.Sin(lon);
        double northY = Math.Cos(lat);
        double northZ = -Math.Sin(lat) * Math.Cos(lon);

        double upX = m[1];
        double upY = m[4];
        double upZ = m[7];
        // With up = north*cos(roll) + east*sin(roll), the two dot products are sin and cos of the
        // roll. eastY is 0, so it is left out. At a pole, lon comes from near-zero x and z, and
        // roll is measured against the east/north built from that lon.
        double roll = Math.Atan2(upX * eastX + upZ * eastZ, upX * northX + upY * northY + upZ * northZ);

        const double degreesPerRadian = 180.0 / Math.PI;
        return (lon * degreesPerRadian, lat * degreesPerRadian, roll * degreesPerRadian);
    }

    public static byte[] BakeOriented(BodyGeneratedArt art, BodyAppearance appearance, int sizePx, ReadOnlySpan<float> bodyFromView, bool runtimeLit = false)
    {
        ArgumentNullException.ThrowIfNull(art);
        ValidateSize(sizePx);
        // Square RGBA buffer of sizePx * sizePx * 4 bytes.
        byte[] rgba = new byte[sizePx * sizePx * 4];
        BakeOrientedInto(art, appearance, sizePx, rgba, bodyFromView, runtimeLit);
        return rgba;
    }

    public static void BakeOrientedInto(BodyGeneratedArt art, BodyAppearance appearance, int sizePx, Span<byte> rgba, ReadOnlySpan<float> bodyFromView, bool runtimeLit = false)
    {
        if (bodyFromView.Length != 9)
        {
            throw new ArgumentException("An orientation is a row-major 3x3 matrix (9 numbers).", nameof(bodyFromView));
        }

        // Every element must be finite; NaN or infinity is rejected before baking.
        foreach (float value in bodyFromView)
        {
            if (!float.IsFinite(value))
            {
                throw new ArgumentException("An orientation must be finite.", nameof(bodyFromView));
            }
        }

        // ToArray copies the matrix, because BakeDisc takes it as an array.
        BakeDisc(art, appearance, sizePx, rgba, null, runtimeLit, null, bodyFromView.ToArray());
    }

    public static ulong EquirectContentKey(BodyGeneratedArt art, BodyAppearance appearance, int widthPx)
    {
        // The salt keeps an equirect key apart from an oriented key for the same art, and mixing
        // in the width gives each size its own key.
        return SplitMix(SplitMix(ContentKey(art, appearance) ^ EquirectKeySalt) ^ (uint)widthPx);
    }

    public static ulong OrientedContentKey(BodyGeneratedArt art, BodyAppearance appearance, int sizePx, ReadOnlySpan<float> bodyFromView)
    {
        ulong key = SplitMix(ContentKey(art, appearance) ^ OrientedKeySalt);
        key = SplitMix(key ^ (uint)sizePx);
        foreach (float value in bodyFromView)
        {
            // Each element is mixed in order by its raw bits, so 0f and -0f, or a reordered
            // matrix, give different keys.
            key = SplitMix(key ^ (uint)BitConverter.SingleToInt32Bits(value));
        }

        return key;
    }

    /// <summary>
    /// In sphere mode, doubles a point's angle from +z. If z = cos(a), the result has z = cos(2a)
    /// and an xy part scaled to sin(2a). The front hemisphere therefore covers the whole sphere,
    /// and its rim maps to (0,0,-1).
    /// </summary>
    private static void UnfoldFront(bool sphere, ref float x, ref float y, ref float z)
    {
        if (!sphere)
        {
            return;
        }

        float unfoldedX = 2f * x * z;
        float unfoldedY = 2f * y * z;
        z = 2f * z * z - 1f;
        x = unfoldedX;
        y = unfoldedY;
    }

    private static void PlaneCentre(Context c, float px, float py, out float x, out float y, out float z)
    {
        // (px, py) is read as an azimuthal equidistant position: its length is the angle from +z.
        // For example, (pi/2, 0) gives (1,0,0), which sphere mode then unfolds to (0,0,-1).
        float angle = MathF.Sqrt(px * px + py * py);
        float scale = angle > 1e-06f ? MathF.Sin(angle) / angle : 1f;
        x = px * scale;
        y = py * scale;
        z = MathF.Cos(angle);
        UnfoldFront(c.Sphere, ref x, ref y, ref z);
    }

    private static void PlaneCoords(Context c, float x, float y, float z, out float vx, out float vy)
    {
        if (c.Sphere)
        {
            vx = x;
            vy = y;
            return;
        }

        ViewPlane(x, y, z, out vx, out vy);
    }

    private static float LonCycles(Context c, float cycles)
    {
        if (!c.Sphere)
        {
            return cycles;
        }

        // On the sphere, cycles are rounded to a whole number of at least 1, so a pattern closes
        // seamlessly around the longitude seam: 2.4 becomes 2, and 0.3 becomes 1.
        return MathF.Max(1f, MathF.Round(cycles));
    }

    private static float WrapLongitude(Context c, float delta)
    {
        if (!c.Sphere)
        {
            return delta;
        }

        // Wraps a longitude difference into [-pi, pi]: 5 radians becomes about -1.283.
        return MathF.IEEERemainder(delta, MathF.Tau);
    }

    /// <summary>
    /// Measures point p against centre m, both on the unit sphere. theta is the angle between them.
    /// (tx, ty, tz) is the unit tangent at p pointing away from m. (ux, uy) are that tangent's
    /// components along m's east and north directions.
    /// </summary>
    private static void SphereOffset(float px, float py, float pz, float mx, float my, float mz, out float theta, out float tx, out float ty, out float tz, out float ux, out float uy)
    {
        float dot = px * mx + py * my + pz * mz;
        tx = px - dot * mx;
        ty = py - dot * my;
        tz = pz - dot * mz;
        float length = MathF.Sqrt(tx * tx + ty * ty + tz * tz);
        // Atan2 of the tangent length and the dot product keeps small angles accurate, where Acos
        // would lose precision near 1.
        theta = MathF.Atan2(length, dot);
        if (length > 1e-06f)
        {
            float inverse = 1f / length;
            tx *= inverse;
            ty *= inverse;
            tz *= inverse;
        }
        else
        {
            // When p coincides with m there is no direction, so every tangent output is 0.
            tx = ty = tz = 0f;
        }

        float horizontal = MathF.Sqrt(mx * mx + mz * mz);
        float eastX;
        float eastZ;
        // East is perpendicular to m in the xz plane. Within 1e-4 of a pole it falls back to +x.
        if (horizontal > 0.0001f)
        {
            eastX = mz / horizontal;
            eastZ = -mx / horizontal;
        }
        else
        {
            eastX = 1f;
            eastZ = 0f;
        }

        // north is m crossed with east.
        float northX = my * eastZ;
        float northY = mz * eastX - mx * eastZ;
        float northZ = -my * eastX;
        ux = tx * eastX + tz * eastZ;
        uy = tx * northX + ty * northY + tz * northZ;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static float BoxGap(int cell, float g)
    {
        // Distance from g to the unit interval [cell, cell + 1], and 0 inside it. For cell 3, g =
        // 2.4 gives 0.6, and g = 3.5 gives 0.
        return MathF.Max(MathF.Max(cell - g, g - (cell + 1)), 0f);
    }

    private static CraterSample AirlessCratersSphere(Context c, AirlessWorld w, float x, float y, float z, float bury, float mareNear, float density, float squeeze)
    {
        CraterSample sample = default;
        if (density <= 0.002f)
        {
            return sample;
        }

        // Each level raises frequency by 1.6x and draws its own crater set. Density per level is
        // capped at 0.95 and reduced by that level's bury weight.
        float frequency = w.BaseFrequency;
        for (int level = 0; level < w.Levels; level++, frequency *= 1.6f)
        {
            float levelDensity = MathF.Min(density * w.LevelDensity[level] * (1f - bury * w.LevelBury[level]), 0.95f);
            if (levelDensity <= 0f)
            {
                continue;
            }

            int stream = level % 48;
            float pixelScale = frequency * c.Pixel;
            // The lattice search reach, 0.29 * AirlessReach, matches the largest possible radius,
            // 0.07 + 0.22.
            var lattice = new SphereLattice(c, stream, frequency, x, y, z, c.SeedFor(20 + level), levelDensity, 0.29f * AirlessReach);
            while (lattice.NextCentre(out uint hash, out float centreX, out float centreY, out float centreZ, out _, out _))
            {
                hash = Next(hash);
                float roll = Unit(hash);
                float rollSquared = roll * roll;
                // Blends roll squared toward roll cubed by SizeSkew, which favours small craters.
                // For example, roll 0.5 with skew 1 gives 0.125, so the radius is 0.0975.
                float radius = 0.07f + 0.22f * (rollSquared + (rollSquared * roll - rollSquared) * w.SizeSkew);
                SphereOffset(x, y, z, centreX, centreY, centreZ, out float theta, out float tx, out float ty, out _, out float ux, out float uy);
                // theta * frequency puts distance in lattice-cell units, the same units as radius.
                float distance = theta * frequency;
                if (distance >= radius * AirlessReach)
                {
                    continue;
                }

                // pixels is the crater radius on screen. Craters under 0.9 pixels are skipped, and
                // those up to 2.6 pixels fade in.
                float pixels = radius / pixelScale * squeeze;
                float visible = SmoothStep(0.9f, 2.6f, pixels);
                if (visible <= 0f)
                {
                    continue;
                }

                AirlessCraterCell(w, ref sample, hash, radius, frequency, distance + 1e-06f, ux, uy, tx * -0.6f + ty * 0.8f, pixelScale, squeeze, pixels, visible, mareNear);
            }
        }

        // Overlapping craters can add up, so the total is clamped to [-0.6, 0.5].
        sample.Shade = Math.Clamp(sample.Shade, -0.6f, 0.5f);
        return sample;
    }

    private static CraterSample AirlessCratersAt(Context c, AirlessWorld w, float x, float y, float z, float vx, float vy, float bury, float mareNear, float density, float squeeze)
    {
        if (!c.Sphere)
        {
            return AirlessCraters(c, w, vx, vy, bury, mareNear, density, squeeze);
        }

        return AirlessCratersSphere(c, w, x, y, z, bury, mareNear, density, squeeze);
    }

    private static float AirlessBasinsAt(Context c, AirlessWorld w, float x, float y, float z, float vx, float vy, out float shade, out float inside)
    {
        if (!c.Sphere)
        {
            return AirlessBasins(w, vx, vy, out shade, out inside);
        }

        shade = 0f;
        inside = 0f;
        float result = 0f;
        AirlessBasin[] basins = w.Basins;
        for (int index = 0; index < basins.Length; index++)
        {
            ref AirlessBasin basin = ref basins[index];
            SphereOffset(x, y, z, basin.CentreX, basin.CentreY, basin.CentreZ, out float theta, out float tx, out float ty, out _, out float ux, out float uy);
            // Basin radii are angles in radians (theta is not scaled), and basins are culled
            // beyond 2.6 radii.
            if (theta >= basin.Radius * 2.6f)
            {
                continue;
            }

            AirlessBasinCell(in basin, theta + 1e-06f, ux, uy, tx * -0.6f + ty * 0.8f, ref shade, ref inside, ref result);
        }

        return result;
    }

    private static float CraterShadingSphere(Context c, float x, float y, float z, float density, out float ejecta, bool soft = false)
    {
        ejecta = 0f;
        float shade = 0f;
        float frequency = c.CraterBaseFrequency;
        for (int level = 0; level < c.CraterLevels; level++, frequency *= 1.6f)
        {
            // Density rises 0.1 per level from 0.55 * density and is capped at 0.95. The reach of
            // 0.493 is the largest radius, 0.29, times the 1.7 cut-off used below.
            float levelDensity = MathF.Min(density * (0.55f + 0.1f * level), 0.95f);
            var lattice = new SphereLattice(c, level % 48, frequency, x, y, z, c.SeedFor(20 + level), levelDensity, 0.493f);
            while (lattice.NextCentre(out uint hash, out float centreX, out float centreY, out float centreZ, out _, out _))
            {
                hash = Next(hash);
                float roll = Unit(hash);
                float radius = 0.07f + 0.22f * roll * roll;
                SphereOffset(x, y, z, centreX, centreY, centreZ, out float theta, out float tx, out float ty, out _, out _, out _);
                float distance = theta * frequency;
                if (distance >= radius * 1.7f)
                {
                    continue;
                }

                CraterShadeCell(hash, radius, distance + 1e-06f, tx * -0.6f + ty * 0.8f, ref shade, ref ejecta, soft);
            }
        }

        return Math.Clamp(shade, -0.55f, 0.45f);
    }

    private static void CellCratersSphere(Context c, float x, float y, float z, in CraterSpec s, float densityScale, ref float shade, ref float bright, ref float floor)
    {
        float frequency = s.Frequency;
        for (int level = 0; level < s.Levels; level++, frequency *= 1.6f)
        {
            int stream = (s.Stream + level) % 48;
            float levelDensity = MathF.Min(s.Density * densityScale * (1f + s.Slope * level * 0.12f), 0.95f);
            var lattice = new SphereLattice(c, stream, frequency, x, y, z, c.SeedFor(s.SeedBase + level), levelDensity, s.MaxRadius * 1.7f);
            while (lattice.NextCentre(out uint hash, out float centreX, out float centreY, out float centreZ, out float cellX, out float cellY))
            {
                hash = Next(hash);
                float roll = Unit(hash);
                // Lerps between MinRadius and MaxRadius. SizeBias pulls roll toward roll cubed,
                // which shifts sizes toward the small end.
                float radius = s.MinRadius + (s.MaxRadius - s.MinRadius) * (roll + (roll * roll * roll - roll) * s.SizeBias);
                SphereOffset(x, y, z, centreX, centreY, centreZ, out float theta, out float tx, out float ty, out _, out float ux, out float uy);
                float distance = theta * frequency;
                if (distance >= radius * 1.7f)
                {
                    continue;
                }

                distance += 1e-06f;
                // The offset is passed as east/north components in cell units, together with the
                // cell coordinates used for seeding.
                SmallCraterCell(in s, level, hash, radius, distance, distance * ux, distance * uy, cellX, cellY, tx * -0.6f + ty * 0.8f, ref shade, ref bright, ref floor);
            }
        }
    }

    private static void CellBouldersSphere(Context c, float x, float y, float z, in BoulderSpec s, float densityScale, ref float shade, ref float bright)
    {
        float frequency = s.Frequency;
        for (int level = 0; level < s.Levels; level++, frequency *= 1.6f)
        {
            int stream = (s.Stream + level) % 48;
            float levelDensity = MathF.Min(s.Density * densityScale, 0.9f);
            var lattice = new SphereLattice(c, stream, frequency, x, y, z, c.SeedFor(s.SeedBase + level), levelDensity, 0.2f * BoulderReach);
            while (lattice.NextCentre(out uint hash, out float centreX, out float centreY, out float centreZ, out float cellX, out float cellY))
            {
                hash = Next(hash);
                float roll = Unit(hash);
                // Radius runs from 0.024 to 0.2 cells, and the lattice reach uses the maximum, 0.2
                // * BoulderReach.
                float radius = 0.2f * (0.12f + 0.88f * roll * roll);
                SphereOffset(x, y, z, centreX, centreY, centreZ, out float theta, out float tx, out float ty, out _, out float ux, out float uy);
                float distance = theta * frequency;
                if (distance >= radius * BoulderReach)
                {
                    continue;
                }

                // (-0.6, 0.8) and (0.8, 0.6) are perpendicular, giving the along-light and
                // across-light offsets that BoulderCell expects.
                BoulderCell(in s, level, radius, distance, distance * ux, distance * uy, cellX, cellY,
                    distance * (tx * -0.6f + ty * 0.8f), distance * (tx * 0.8f + ty * 0.6f), ref shade, ref bright);
            }
        }
    }

    private static void BasinShadingSphere(in Basin b, float x, float y, float z, ref float shade, ref float bright, ref float floor)
    {
        SphereOffset(x, y, z, b.CentreX, b.CentreY, b.CentreZ, out float theta, out float tx, out float ty, out _, out float ux, out float uy);
        // Uses the same 1.5-radius cut-off as the planar path. Here the radius and distance are
        // angles.
        if (theta >= b.Radius * 1.5f)
        {
            return;
        }

        float distance = theta + 1e-06f;
        BasinCell(in b, distance, distance * ux, distance * uy, tx * -0.6f + ty * 0.8f, ref shade, ref bright, ref floor);
    }

    private static (float, float) PlateCells(Context c, float x, float y, float z, float vx, float vy, float scale, int stream, uint seed)
    {
        // The plane uses 2D cells in view coordinates. The sphere uses 3D cells on the surface
        // point, so plates have no seam.
        if (!c.Sphere)
        {
            return Worley2(vx * scale + c.Ox(stream), vy * scale + c.Oy(stream), seed, out _);
        }

        return Worley(x * scale + c.Ox(stream), y * scale + c.Oy(stream), z * scale + c.Oz(stream), seed);
    }

    /// <summary>
    /// Fills the terrain colour set from the palette, which needs at least six entries. Eyeball
    /// worlds take different palette slots. The four Roll calls consume random in a fixed order, so
    /// reordering them changes the colours produced for every seed.
    /// </summary>
    private static void PrepareTerraColours(Context c, TerraWorld world, ref uint random, bool eyeball)
    {
        Rgb[] palette = c.Palette;
        Rgb lowland;
        Rgb dry;
        Rgb rock;
        Rgb snow;
        if (eyeball)
        {
            lowland = palette[5];
            dry = Rgb.Mix(lowland, new Rgb(0.55f, 0.46f, 0.34f), 0.55f);
            rock = Rgb.Mix(dry, TerraGrey, 0.5f);
            snow = palette[3];
            world.SeaIce = Rgb.Mix(palette[2], palette[3], 0.75f);
            world.CloudTop = palette[4].Lighter(0.3f) * 0.96f;
        }
        else
        {
            lowland = palette[2];
            dry = palette[3];
            rock = palette[4];
            snow = palette[5];
            world.SeaIce = Rgb.Mix(snow, new Rgb(0.93f, 0.96f, 1f), 0.4f) * 0.96f;
            world.CloudTop = palette[5].Lighter(0.3f) * 0.96f;
        }

        // Per-channel tint jitter of ±8 percent on red and blue and ±4 percent on green. The sea
        // gets its own ±9 percent factor.
        Rgb jitter = new Rgb(1f + (Roll(ref random) - 0.5f) * 0.16f, 1f + (Roll(ref random) - 0.5f) * 0.08f, 1f + (Roll(ref random) - 0.5f) * 0.16f);
        float seaJitter = 1f + (Roll(ref random) - 0.5f) * 0.18f;
        world.Deep = palette[0] * (0.74f * seaJitter);
        world.Shallow = palette[1] * (1f + (seaJitter - 1f) * 0.5f);
        world.Shelf = Rgb.Mix(world.Shallow, Rgb.White, 0.1f);
        if (lowland.Luma < 0.3f)
        {
            // Dark lowlands are lifted to luma 0.3. The 0.05 floor caps the boost at 6x; for
            // example, luma 0.15 doubles.
            lowland *= 0.3f / MathF.Max(lowland.Luma, 0.05f);
        }

        world.Lowland = lowland * jitter;
        world.Forest = (world.Lowland * 0.72f).Saturated(1.25f);
        world.Savanna = Rgb.Mix(world.Lowland, dry * new Rgb(1.08f, 0.96f, 0.7f), 0.6f);
        world.Steppe = Rgb.Mix(world.Lowland, dry, 0.42f);
        world.Desert = dry.Lighter(0.06f);
        world.Taiga = Rgb.Mix(world.Lowland * 0.5f, TerraTaigaTint, 0.4f);
        world.Tundra = Rgb.Mix(Rgb.Mix(dry, world.Lowland, 0.4f), rock, 0.5f).Lighter(0.1f);
        world.Rock = rock;
        world.Snow = Rgb.Mix(snow, new Rgb(0.93f, 0.96f, 1f), 0.4f) * 0.98f;
        world.Beach = Rgb.Mix(world.Desert, Rgb.White, 0.35f);
        world.Sky = Rgb.Mix(world.Shallow.Lighter(0.2f), TerraSkyBlue, 0.7f);
        world.CloudShade = world.CloudTop * new Rgb(0.92f, 0.94f, 0.97f);
        float caps = c.IceCaps;
        // CapReach grows as 0.5c + 0.55c³ and is capped at 0.96. For example, c = 0.5 gives 0.319,
        // and c = 1 hits the cap.
        world.CapReach = MathF.Min(0.5f * caps + 0.55f * caps * caps * caps, 0.96f);
        world.SeaCapExtra = 0f;
        world.LandCapExtra = 0f;
    }

    /// <summary>
    /// Near the picture's edge, pulls the height toward a coastline profile chosen by the angle
    /// around the picture centre. Inside radius 0.86 the height is returned unchanged, and from
    /// 0.985 outward it is fully replaced.
    /// </summary>
    private static float FollowCoast(Context c, TerraWorld world, float height)
    {
        float[] coast = c.Coast;
        float radius = MathF.Sqrt(c.PicX * c.PicX + c.PicY * c.PicY);
        float edge = SmoothStep(0.86f, 0.985f, radius);
        if (edge <= 0f)
        {
            return height;
        }

        // The angular warp shrinks to zero toward radius 1, so the profile is sampled almost
        // exactly by angle at the outer edge.
        float warp = 1.4f * (1f - radius) * (TNoise(c.PicX * 9f + c.Ox(6), c.PicY * 9f + c.Oy(6), c.Oz(6)) + 0.5f * TNoise(c.PicX * 21f + c.Ox(7), c.PicY * 21f + c.Oy(7), c.Oz(7)));
        float turn = (MathF.Atan2(c.PicY, c.PicX) + warp) / MathF.Tau;
        // turn is the angle in whole turns, wrapped to [0,1) and scaled to the array. With 64
        // entries, a quarter turn samples entry 16.
        float position = (turn - MathF.Floor(turn)) * coast.Length;
        int index = (int)position;
        float current = coast[index % coast.Length];
        float next = coast[(index + 1) % coast.Length];
        float profile = current + (next - current) * (position - index);
        float span = world.LandTop - world.SeaLevel;
        // A non-negative profile sets land 2 percent plus 60 percent of the profile above sea
        // level. A negative profile mirrors that below sea level, so a coast value of 0 still sits
        // clearly on land.
        float target = world.SeaLevel + span * (profile >= 0f ? 0.02f + 0.6f * profile : -0.02f + 0.6f * profile);
        return height + (target - height) * edge;
    }
}
