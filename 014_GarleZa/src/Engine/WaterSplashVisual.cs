/*
 * Keeps a fixed ring of 32 splash bursts. Emit fills the ring, _Process ages and expires the
 * bursts, and _Draw paints each one as streaks relative to the world origin from the getter.
 * _Process asks for a redraw only while a burst is live, and only when a burst has just expired,
 * the 120-per-second animation step has changed, or the origin or zoom differs from what _Draw
 * last painted. _Draw records that origin and zoom, skips bursts that are too small on screen or
 * outside the viewport radius, and reuses one stroke buffer for every burst.
 */
using System;
using Godot;
using GarleZa.Core.Maths;

namespace GarleZa.Engine;

/// <summary>
/// Lightweight local water entry streaks for fast vehicle contacts. No particle system or collider state.
/// </summary>
public partial class WaterSplashVisual : Node2D
{
    private struct Burst
    {
        internal Vec2D Position, Normal;
        internal Color Color;
        internal double Age, Lifetime, Size;
    }

    private const int Capacity = 32, DropletsPerSplash = 24;
    public Func<Vec2D>? WorldOriginGetter;
    public Func<double>? PixelsPerMetreGetter;
    private readonly Burst[] _bursts = new Burst[Capacity];
    private readonly Vector2[] _strokes = new Vector2[DropletsPerSplash * 2];
    private int _next = 0, _lastAgeKey = -1;
    private double _age;
    private Vec2D _paintedOrigin;
    private double _paintedZoom;

    public override void _Ready() => ZIndex = 15;

    public void Emit(Vec2D position, Vec2D normal, Color waterColor, double strength)
    {
        // The colour is moved 82% toward white. Size and lifetime grow with the square root of
        // strength: strength 25 gives size 1.5+5*1.8=10.5 (clamped to 2..18) and lifetime
        // 1.2+0.25=1.45 (clamped to 1.2..2.2); Age starts at zero.
        _bursts[_next] = new Burst
        {
            Position = position,
            Normal = normal,
            Color = waterColor.Lerp(Colors.White, 0.82f),
            Size = Math.Clamp(1.5 + Math.Sqrt(strength) * 1.8, 2.0, 18.0),
            Lifetime = Math.Clamp(1.2 + Math.Sqrt(strength) * 0.05, 1.2, 2.2)
        };
        // The index wraps at Capacity, so the 33rd emit overwrites the oldest slot even if that
        // burst is still live.
        _next = (_next + 1) % Capacity;
        QueueRedraw();
    }
    public void Clear() { Array.Clear(_bursts); QueueRedraw(); }
    public int ActiveSplashCount()
    {
        int n = 0;
        // A Lifetime of zero or less marks a free slot, which is the state that both expiry and
        // Clear leave behind.
        for (int i = 0; i < Capacity; i++) if (_bursts[i].Lifetime > 0) n++;
        return n;
    }

    public override void _Process(double delta)
    {
        bool active = false, expired = false;
        for (int i = 0; i < Capacity; i++)
        {
            ref Burst burst = ref _bursts[i];
            if (burst.Lifetime <= 0) continue;
            burst.Age += delta * VisualClock.TimeScale;
            // Setting expired forces one more redraw so that the finished burst is erased from the
            // canvas.
            if (burst.Age >= burst.Lifetime) { burst.Lifetime = 0; expired = true; }
            else active = true;
        }
        if (!active && !expired) return;
        _age += delta * VisualClock.TimeScale;
        // Progress is quantised to 1/120 s steps, so an unchanged step with a still camera skips
        // the redraw.
        int step = (int)(_age * 120.0);
        var origin = WorldOriginGetter?.Invoke() ?? Vec2D.Zero;
        var zoom = PixelsPerMetreGetter?.Invoke() ?? 1.0;
        if (!expired && step == _lastAgeKey && origin.Equals(_paintedOrigin) && zoom == _paintedZoom) return;
        _lastAgeKey = step;
        QueueRedraw();
    }

    public override void _Draw()
    {
        _paintedOrigin = WorldOriginGetter?.Invoke() ?? Vec2D.Zero;
        _paintedZoom = PixelsPerMetreGetter?.Invoke() ?? 1.0;
        if (_paintedZoom <= 0.0) return;
        // The viewport diagonal is converted to world units and used as a generous cull distance.
        double viewportRadius = GetViewportRect().Size.Length() / _paintedZoom;
        for (int i = 0; i < Capacity; i++)
        {
            ref Burst b = ref _bursts[i];
            if (b.Lifetime <= 0 || b.Size * _paintedZoom < 2.0) continue;
            var relative = b.Position - _paintedOrigin;
            if (relative.Length > viewportRadius + b.Size) continue;
            double p = b.Age / b.Lifetime;
            var normal = b.Normal; var tangent = new Vec2D(-normal.Y, normal.X);
            var center = new Vector2((float)relative.X, (float)relative.Y);
            var bright = b.Color; bright.A = (float)(0.8 * Math.Pow(1 - p, 1.3));
            for (int k = 0; k < DropletsPerSplash; k++)
            {
                // Droplets spread evenly from -Size to +Size along the tangent. Radius takes a
                // fixed pseudo-random 0.25..0.95 fraction of Size; for example, k=0 gives
                // 0.25+11/29*0.7.
                double lateral = (k / (DropletsPerSplash - 1.0) * 2.0 - 1.0) * b.Size;
                double radius = b.Size * (0.25 + ((k * 17 + 11) % 29) / 29.0 * 0.7);
                // The head moves linearly along the tangent and follows the parabola 4p(1-p) along
                // the normal, peaking at p=0.5. The tail traces the same path 0.035 earlier, so
                // each droplet draws as a short streak.
                var head = tangent * (lateral * p) + normal * (radius * 4 * p * (1 - p));
                double tailT = Math.Max(0.0, p - 0.035);
                var tail = tangent * (lateral * tailT) + normal * (radius * 4 * tailT * (1 - tailT));
                _strokes[k * 2] = center + new Vector2((float)head.X, (float)head.Y);
                _strokes[k * 2 + 1] = center + new Vector2((float)tail.X, (float)tail.Y);
            }
            // The width shrinks as zoom grows and is floored at 0.045.
            float width = (float)Math.Max(0.045, 0.8 / _paintedZoom);
            DrawMultiline(_strokes, bright, width, true);
            var core = tangent * (b.Size * p * 0.75); var pivot = new Vector2((float)core.X, (float)core.Y);
            bright.A *= 0.55f;
            DrawLine(center - pivot, center + pivot, bright, (float)Math.Max(width, 0.2 * (1 - p)), true);
        }
    }
}
