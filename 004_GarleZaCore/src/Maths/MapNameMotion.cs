using System;

namespace GarleZa.Core.Maths;

/// <summary>
/// A body name's visibility and position state that is independent of highlight identity.
/// </summary>
public struct MapNameMotion
{
    public const double FadeInSeconds = 0.25;
    public const double FadeOutSeconds = 0.45;
    public const double GlideTimeConstantSeconds = 0.08;
    public const double JumpPixels = 3;
    private const double SettledPixels = 0.05;

    private float _transitionFrom;
    private float _transitionTarget;
    private double _transitionElapsed;

    public bool Started { get; private set; }

    /// <summary>The accepted destination.</summary>
    public Vec2D Offset { get; private set; }

    /// <summary>Residual from the most recently accepted new spot; zero once exponentially settled.</summary>
    public Vec2D Residual { get; private set; }

    public readonly Vec2D DrawnOffset => Offset + Residual;
    public float Alpha { get; private set; }
    public float Target { get; private set; }
    public readonly bool Expired => Alpha <= 0 && Target <= 0;

    /// <summary>Accepts this frame's target, treating a move of more than <see cref="JumpPixels"/> as a new spot.</summary>
    public void Present(Vec2D offset, float target)
    {
        // Before the first call there is no offset to compare against, so that call is never a new
        // spot.
        Present(offset, target, Started && (offset - Offset).Length > JumpPixels);
    }

    /// <summary>
    /// Accepts this frame's target and movement decision. A new spot while visible keeps the drawn
    /// position and glides the residual away.
    /// </summary>
    public void Present(Vec2D offset, float target, bool newSpot)
    {
        // Only a visible name glides. A hidden one takes the new spot at once.
        if (newSpot && Started && Alpha > 0)
        {
            // Keeps DrawnOffset unchanged: old Offset + old Residual equals new offset + new
            // Residual.
            var residual = Residual + (Offset - offset);
            Residual = double.IsFinite(residual.X) && double.IsFinite(residual.Y)
                ? residual
                : Vec2D.Zero;
        }
        if (double.IsFinite(offset.X) && double.IsFinite(offset.Y))
            Offset = offset;
        Started = true;
        Target = float.IsFinite(target) ? Math.Clamp(target, 0f, 1f) : 0f;
    }

    /// <summary>Retains the current spot while removing visibility, for a same-identity release.</summary>
    public void Retire()
    {
        Target = 0;
    }

    public void Step(double seconds)
    {
        if (!(seconds > 0))
            return;

        // A change of target restarts the fade from the current alpha, so a reversal mid-fade
        // continues from where it is.
        if (Target != _transitionTarget)
        {
            _transitionFrom = Alpha;
            _transitionTarget = Target;
            _transitionElapsed = 0;
        }

        // The duration does not shrink for a partial span. Fading from 0.5 to 1 still takes the
        // full 0.25 s.
        var duration = _transitionTarget > _transitionFrom ? FadeInSeconds : FadeOutSeconds;
        _transitionElapsed += seconds;
        var progress = (float)Math.Clamp(_transitionElapsed / duration, 0, 1);
        Alpha = _transitionFrom + (_transitionTarget - _transitionFrom) * progress;

        if (Residual.X != 0 || Residual.Y != 0)
        {
            // Exponential decay: after 0.08 s about 37% remains, whatever the frame split. The
            // residual snaps to zero once both axes fall under 0.05 px.
            var next = Residual * Math.Exp(-seconds / GlideTimeConstantSeconds);
            Residual = Math.Abs(next.X) < SettledPixels && Math.Abs(next.Y) < SettledPixels
                ? Vec2D.Zero
                : next;
        }
    }
}
