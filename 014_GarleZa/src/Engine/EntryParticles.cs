/*
 * Steps and draws entry-heating particles for one vessel: sparks and chunks share a bright pool,
 * and smoke has its own larger pool. Each Update first ages and moves the live particles, then
 * emits new ones at rates set by heating strength, then, when rendering, writes both pools into
 * two MultiMeshes. Sparks and chunks start on the windward rim found by ScanLanes and RimPoint,
 * and smoke starts behind the vessel. Both pools keep their live particles in a dense prefix, so
 * swap-removal order matters. All random values come from one xorshift stream seeded from the
 * vessel id, so the same id gives the same sequence.
 */
using System;
using Godot;
using GarleZa.Core.Bodies;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Sim;

namespace GarleZa.Engine;

/// <summary>
/// The particle forest behind a descent: sparks, glowing chunks and wake smoke.
///
/// Discrete particles carry life, length, angular width and a wake flag. Two aggregates per vessel
/// keep draw calls constant as the forest grows: an additive emission mesh and a soft trailing body
/// mesh. Rendering uploads can be suppressed while the particles still step.
/// </summary>
internal sealed class EntryParticles
{
    private struct Particle
    {
        public Vector2 Position;
        public Vector2 Velocity;
        public float Age;
        public float Life;
        public float Length;
        public float Width;
        public float Seed;
        public float Wake;
        /// <summary>
        /// Magnitude of Velocity, cached at spawn so Advance, Drift and Upload can cap speed or
        /// scale along velocity without a square root each frame.
        /// </summary>
        public float Speed;
        /// <summary>
        /// 0 is spark, 1 is chunk and 2 is smoke; Upload passes it to the shader as Kind / 4.
        /// </summary>
        public byte Kind;
    }

    private const int BrightCapacity = 112;
    private const int SmokeCapacity = 320;
    private const float SparkRate = 46f;
    private const float ChunkRate = 20f;
    private const float SmokeRate = 48f;
    private const float RampStrength = 600f;
    private const float SmokeStretch = 2.3f;
    private const float SmokeThickness = 0.6f;
    private const float SmokeAngleSpread = 0.08f;
    private const float SmokeDriftMps = 400f;
    private const float SmokeAirShare = 0.9f;
    private const float SmokeLeadShare = 0.42f;
    private const float MinScreenWidth = 1.6f;

    public int Count => _brightCount + _smokeCount;

    private readonly Particle[] _brightPool = new Particle[BrightCapacity];
    private readonly Particle[] _smokePool = new Particle[SmokeCapacity];
    private readonly MultiMesh _brightMesh;
    private readonly MultiMesh _smokeMesh;
    private readonly MultiMeshInstance2D _bright;
    private readonly MultiMeshInstance2D _smoke;
    private int _brightCount;
    private int _smokeCount;
    private int _uploadedBrightCount;
    private int _uploadedSmokeCount;
    private uint _rng = 2654435769u;
    private float _sparkAccumulator;
    private float _chunkAccumulator;
    private float _smokeAccumulator;
    private int _firstLane = -1;
    private int _lastLane = -1;
    private float _minWidthMetres;

    public EntryParticles(Node2D parent, ShaderMaterial material, string vesselId)
    {
        foreach (char character in vesselId)
        {
            // Hashes the vessel id into the seed, so two vessels emit different but repeatable
            // patterns.
            _rng = (_rng ^ character) * 16777619u;
        }
        // Xorshift stays at zero forever once it reaches zero, so a zero hash is reset to the
        // default seed.
        if (_rng == 0)
        {
            _rng = 2654435769u;
        }
        // Random starting fractions keep vessels with equal rates from emitting on the same
        // frames.
        _sparkAccumulator = NextFloat();
        _chunkAccumulator = NextFloat();
        _smokeAccumulator = NextFloat();
        _brightMesh = MakeMesh(BrightCapacity);
        _smokeMesh = MakeMesh(SmokeCapacity);
        _smoke = new MultiMeshInstance2D { Multimesh = _smokeMesh, Material = material, Visible = false, ZIndex = 0 };
        _bright = new MultiMeshInstance2D { Multimesh = _brightMesh, Material = material, Visible = false, ZIndex = 1 };
        parent.AddChild(_smoke);
        parent.AddChild(_bright);
    }

    private static MultiMesh MakeMesh(int capacity)
    {
        MultiMesh mesh = new()
        {
            TransformFormat = MultiMesh.TransformFormatEnum.Transform2D,
            UseCustomData = true,
            Mesh = new QuadMesh { Size = new Vector2(1f, 1f) },
            InstanceCount = capacity,
            VisibleInstanceCount = 0,
            CustomAabb = new Aabb(new Vector3(-1e6f, -1e6f, -1f), new Vector3(2e6f, 2e6f, 2f))
        };
        return mesh;
    }

    public void Update(Vessel vessel, AirstreamDepthMap depth, WindwardExposure.Result exposure,
        double strength, EntryFxConfig config, double dt, double budgetScale, bool render = true)
    {
        Vec2D velocity = vessel.State.Velocity;
        double speedD = velocity.Length;
        // Unit vector opposite to velocity, the direction smoke and sparks trail. It is zero at
        // rest, and emission is then skipped.
        Vector2 downstream = speedD > 1e-6 ? new Vector2((float)(-velocity.X / speedD), (float)(-velocity.Y / speedD)) : Vector2.Zero;
        // Ramps from 0 at the threshold to full at 600 strength units past it. For example,
        // strength 300 above the threshold with budgetScale 1 gives 0.5.
        float emission = (float)EntryFxModel.Clamp01((strength - config.ParticleThreshold) / RampStrength) * (float)budgetScale;
        float step = (float)dt;
        float airspeed = SmokeAirShare * (float)speedD;
        // Aging runs before emission, so a particle born this frame is not advanced twice.
        Advance(_brightPool, ref _brightCount, step, float.MaxValue);
        // Smoke is never carried faster than 90% of the vessel's speed, so it trails behind.
        Advance(_smokePool, ref _smokeCount, step, airspeed);

        if (emission > 0f && speedD > 1e-6 && step > 0f)
        {
            ScanLanes(depth, exposure);
            float radius = (float)VesselRuntimePhysics.BoundingRadius(vessel);
            float length = (float)(EntryFxModel.BaseLengthMultiplier(radius) * config.LengthMultiplier);
            Emit(ref _sparkAccumulator, SparkRate * emission, step, BrightCapacity, _brightPool, ref _brightCount,
                vessel, depth, exposure, downstream, radius, 0.5f * length, float.MaxValue, 0);
            Emit(ref _chunkAccumulator, ChunkRate * emission, step, BrightCapacity, _brightPool, ref _brightCount,
                vessel, depth, exposure, downstream, radius, 1.24f * length, float.MaxValue, 1);
            // Smoke rate also scales with airspeed up to 400 m/s. At 200 m/s airspeed it runs at
            // half rate.
            Emit(ref _smokeAccumulator, SmokeRate * emission * Math.Min(1f, airspeed / SmokeDriftMps), step, SmokeCapacity, _smokePool, ref _smokeCount,
                vessel, depth, exposure, downstream, radius, 2f * Math.Max(length * 0.5f, 1f), airspeed, 2);
        }

        // With render off, the simulation still steps but nothing reaches the GPU or visibility
        // flags.
        if (!render)
        {
            return;
        }
        Transform2D transform = _bright.GetGlobalTransformWithCanvas();
        float zoom = transform.X.Length();
        // Converts a 1.6-pixel minimum width into metres. For example, a zoom of 0.5 pixels per
        // metre gives 3.2 m.
        _minWidthMetres = zoom > 1e-6f ? MinScreenWidth / zoom : 0f;
        Upload(_brightMesh, _brightPool, _brightCount, ref _uploadedBrightCount);
        Upload(_smokeMesh, _smokePool, _smokeCount, ref _uploadedSmokeCount);
        bool brightVisible = _brightCount > 0;
        bool smokeVisible = _smokeCount > 0;
        if (_bright.Visible != brightVisible)
        {
            _bright.Visible = brightVisible;
        }
        if (_smoke.Visible != smokeVisible)
        {
            _smoke.Visible = smokeVisible;
        }
    }

    private void Emit(ref float accumulator, float rate, float dt, int capacity, Particle[] pool, ref int count,
        Vessel vessel, AirstreamDepthMap depth, WindwardExposure.Result exposure, Vector2 downstream,
        float radius, float offset, float speedCap, byte kind)
    {
        // The accumulator carries fractions across frames. With 46 per second at full emission and
        // dt 1/60, about 0.77 is added each frame, so a spark appears on most frames.
        accumulator += rate * dt;
        while (accumulator >= 1f)
        {
            accumulator -= 1f;
            if (count >= capacity)
            {
                // Retire the oldest rather than eject the newest.
                int retire = 0;
                // When the pool is full, the particle furthest through its own life is dropped. It
                // is found as the largest Age / Life, not the largest Age.
                for (int i = 1; i < count; i++)
                {
                    if (pool[i].Age / pool[i].Life > pool[retire].Age / pool[retire].Life)
                    {
                        retire = i;
                    }
                }
                // Swap-remove keeps the live particles packed at the front of the pool.
                pool[retire] = pool[count - 1];
                count--;
            }
            Vector2 normal = new(-downstream.Y, downstream.X);
            float spin = 0f;
            Vector2 position;
            if (kind != 2 && RimPoint(vessel, depth, exposure, out Vector2 rimPosition))
            {
                position = rimPosition;
                // The sign of the side across the flow, so rim particles are pushed outward from
                // the centreline.
                spin = Mathf.Sign(position.Dot(normal));
            }
            else if (kind == 2)
            {
                // Smoke starts behind the vessel, spread across the flow by up to 0.8 radius each
                // side.
                float halfWidth = (NextFloat() - 0.5f) * MinScreenWidth * radius;
                float tangent = (offset * 0.5f + SmokeThickness * NextFloat()) * radius;
                position = downstream * tangent + normal * halfWidth;
            }
            else
            {
                // Fallback for sparks and chunks when no rim point is found: a square of ±0.8
                // radius, moved downstream.
                float span = radius * 0.8f;
                position = downstream * (offset * radius * 0.5f) + new Vector2((NextFloat() - 0.5f) * 2f * span, (NextFloat() - 0.5f) * 2f * span);
            }

            Particle particle = new() { Kind = kind, Seed = NextFloat(), Position = position };
            switch (kind)
            {
                case 0:
                    particle.Life = Lerp(0.07f, 0.7f, NextFloat());
                    particle.Velocity = downstream * Lerp(30f, 70f, NextFloat()) + normal * (spin * Lerp(1.5f, 6f, NextFloat()) + (NextFloat() - 0.5f) * 5f);
                    particle.Length = Lerp(1.2f, 2.2f, NextFloat());
                    particle.Width = Lerp(SmokeAngleSpread, 0.14f, NextFloat());
                    particle.Wake = 1f;
                    break;
                case 1:
                    particle.Life = Lerp(0.25f, 1.23f, NextFloat());
                    particle.Velocity = downstream * Lerp(30f, 70f, NextFloat()) + normal * (spin * Lerp(1.5f, 6f, NextFloat()) + (NextFloat() - 0.5f) * 6f);
                    particle.Length = Lerp(2.2f, 3.2f, NextFloat());
                    particle.Width = Lerp(0.25f, 0.45f, NextFloat());
                    particle.Wake = 1f;
                    break;
                default:
                    particle.Life = Lerp(8f, 10f, NextFloat());
                    particle.Velocity = downstream * Lerp(380f, 420f, NextFloat()) + normal * (NextFloat() - 0.5f) * 12f;
                    particle.Length = Lerp(80f, 160f, NextFloat());
                    particle.Width = particle.Length;
                    particle.Wake = WakeAt(vessel, depth, exposure, position) ? 1f : 0f;
                    break;
            }
            particle.Speed = particle.Velocity.Length();
            // The remaining accumulator divided by rate is the time since this particle's emission
            // moment. Spawning it that far into its life spreads a frame's particles along the
            // path instead of stacking them.
            particle.Age = Math.Min(dt, accumulator / rate);
            particle.Position += Drift(in particle, speedCap) * particle.Age;
            pool[count++] = particle;
        }
    }

    private void ScanLanes(AirstreamDepthMap depth, WindwardExposure.Result exposure)
    {
        _firstLane = _lastLane = -1;
        if (exposure is null || depth.IsEmpty)
        {
            return;
        }
        // Lanes whose owner is not negative count as occupied. Only the first and last are kept,
        // giving the lane span used by RimPoint.
        for (int lane = 0; lane < 512; lane++)
        {
            if (!(depth.Owner[lane] < 0f))
            {
                if (_firstLane < 0)
                {
                    _firstLane = lane;
                }
                _lastLane = lane;
            }
        }
    }

    private bool RimPoint(Vessel vessel, AirstreamDepthMap depth, WindwardExposure.Result exposure, out Vector2 position)
    {
        position = Vector2.Zero;
        if (exposure is null || _firstLane < 0)
        {
            return false;
        }
        for (int attempt = 0; attempt < 4; attempt++)
        {
            float centred = NextFloat() * 2f - 1f;
            // Square root pushes samples toward both ends of the lane span. For example, centred
            // 0.25 gives edge 0.75 and centred -0.25 gives 0.25.
            float edge = 0.5f + 0.5f * Mathf.Sign(centred) * Mathf.Sqrt(Mathf.Abs(centred));
            // The extra 0.999 lets truncation reach the last lane without indexing past it.
            int lane = (int)Mathf.Lerp(_firstLane, _lastLane + 0.999f, edge);
            if (!(depth.Owner[lane] < 0f))
            {
                // Picks a random point inside the lane across the flow, not just its edge.
                double projected = depth.PerpMin + (lane + NextFloat()) * depth.LaneWidth;
                Vec2D flow = exposure.FlowToRocket(depth.Front[lane], projected);
                // Y is negated to move from the flow frame to screen axes, then the point is
                // rotated by the vessel's angle into world orientation.
                Vector2 rimBasis = new((float)flow.X, (float)(-flow.Y));
                position = rimBasis.Rotated((float)vessel.State.Angle);
                return true;
            }
        }
        return false;
    }

    private static bool WakeAt(Vessel vessel, AirstreamDepthMap depth, WindwardExposure.Result exposure, Vector2 position)
    {
        if (exposure is null || depth.IsEmpty)
        {
            // Without exposure data, every smoke particle is treated as wake.
            return true;
        }
        double angle = vessel.State.Angle;
        double c = Math.Cos(-angle);
        double s = Math.Sin(-angle);
        // Undoes the rotation and Y negation used in RimPoint, bringing the point back to the
        // vessel frame before projecting onto the flow axes.
        double forward = c * position.X - s * position.Y;
        double lateral = -(s * position.X + c * position.Y);
        double station = forward * exposure.VHatX + lateral * exposure.VHatY;
        double projection = forward * exposure.PHatX + lateral * exposure.PHatY;
        // A point counts as wake only where the depth map says it is not exposed.
        return !depth.IsExposed(station, projection, 0);
    }

    private static Vector2 Drift(in Particle particle, float speedCap) =>
        particle.Speed > speedCap ? particle.Velocity * (speedCap / particle.Speed) : particle.Velocity;

    private static void Advance(Particle[] pool, ref int count, float dt, float speedCap)
    {
        // Iterating backwards lets swap-removal pull in an already-processed particle without
        // skipping one.
        for (int i = count - 1; i >= 0; i--)
        {
            ref Particle particle = ref pool[i];
            particle.Age += dt;
            if (particle.Age >= particle.Life)
            {
                pool[i] = pool[count - 1];
                count--;
            }
            else
            {
                // The time step is shrunk so the distance moved matches the capped speed, without
                // changing the stored velocity.
                float part = particle.Speed > speedCap ? speedCap / particle.Speed * dt : dt;
                particle.Position.X += particle.Velocity.X * part;
                particle.Position.Y += particle.Velocity.Y * part;
            }
        }
    }

    private void Upload(MultiMesh mesh, Particle[] pool, int count, ref int uploadedCount)
    {
        for (int i = 0; i < count; i++)
        {
            Particle particle = pool[i];
            float life = Mathf.Clamp(particle.Age / particle.Life, 0f, 1f);
            float length;
            float width;
            float angle;
            float screenWidth = particle.Wake;
            Vector2 position = particle.Position;
            if (particle.Kind == 2)
            {
                // Smoke grows in two linear pieces: from 0.28 to 0.635 of full size over the first
                // 64% of life, then to full size.
                float decay = life < 0.64f ? Mathf.Lerp(0.28f, 0.635f, life / 0.64f)
                    : Mathf.Lerp(0.635f, 1f, (life - 0.64f) / 0.36f);
                length = particle.Length * decay * SmokeStretch;
                width = particle.Width * decay * SmokeThickness;
                angle = Mathf.Atan2(particle.Velocity.Y, particle.Velocity.X) + (particle.Seed - 0.5f) * SmokeAngleSpread;
                // Shifts the quad forward by 42% of its length along velocity, so most of the puff
                // sits ahead of its centre point.
                float advance = SmokeLeadShare * length / particle.Speed;
                position.X += particle.Velocity.X * advance;
                position.Y += particle.Velocity.Y * advance;
            }
            else
            {
                float decay = 1f - life;
                // Bright particles shrink from full size at birth to 0.4 at death.
                length = particle.Length * (0.4f + SmokeThickness * decay);
                width = particle.Width * (0.4f + SmokeThickness * decay);
                angle = Mathf.Atan2(particle.Velocity.Y, particle.Velocity.X);
                float screenFloor = Mathf.Max(width, _minWidthMetres);
                // Width is clamped up to the screen minimum, and the real width fraction goes into
                // the custom-data alpha. For example, 0.5 m under a 3.2 m floor stores 0.156.
                screenWidth = width / screenFloor;
                width = screenFloor;
            }
            mesh.SetInstanceTransform2D(i, new Transform2D(angle, new Vector2(length, width), 0f, position));
            mesh.SetInstanceCustomData(i, new Color(life, particle.Seed, particle.Kind / 4f, screenWidth));
        }
        // VisibleInstanceCount is written only when the count changes.
        if (uploadedCount != count)
        {
            mesh.VisibleInstanceCount = count;
            uploadedCount = count;
        }
    }

    private static float Lerp(float a, float b, float t) => a + (b - a) * t;

    private float NextFloat()
    {
        // Xorshift32 step; shift order 13, 17, 5.
        _rng ^= _rng << 13;
        _rng ^= _rng >> 17;
        _rng ^= _rng << 5;
        // Keeps the low 24 bits, which a float holds exactly, giving a value in [0, 1).
        return (float)(_rng & 0xFFFFFF) / 16777216f;
    }
}
